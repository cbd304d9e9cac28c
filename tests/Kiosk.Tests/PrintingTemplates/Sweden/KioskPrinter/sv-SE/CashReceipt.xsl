<?xml version="1.0" encoding="utf-8"?>
<!-- Test data (RenvidexTests): a minimal kiosk printer cash receipt template, applied by the kiosk web service
     to the <receipt> element that PrintReceipt sends. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:r="http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/*">
    <xsl:value-of select="concat(r:Heading, '&#10;', r:OrderInfo/r:OrderNumber/r:Name, ' ', r:OrderInfo/r:OrderNumber/r:Value, ' ', r:OrderInfo/r:DiningPreference/r:Value, '&#10;')"/>
    <xsl:for-each select="r:OrderInfo/r:OrderItems/r:OrderItem">
      <xsl:value-of select="concat(r:Quantity, ' ', r:Name, ' ', r:Value, '&#10;')"/>
      <xsl:for-each select="r:SubItems/r:OrderSubItem">
        <xsl:value-of select="concat('  ', r:Name, '&#10;')"/>
      </xsl:for-each>
    </xsl:for-each>
    <xsl:value-of select="concat(r:PaymentInfo/r:CardIssuerName/r:Value, ' ', r:PaymentInfo/r:CardNumber/r:Value, '&#10;')"/>
  </xsl:template>
</xsl:stylesheet>
