<?xml version="1.0" encoding="utf-8"?>
<!-- Order confirmation for the RENVIDEX kiosk web service's kiosk printer (RenvidexPrintingHandler uploads it):
     applied to the <receipt> that PrintReceipt sends, in the data contract namespace of the receipt classes. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:r="http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/*">
    <xsl:for-each select="r:Header/r:TextRows/*"><xsl:value-of select="concat(., '&#10;')"/></xsl:for-each>
    <xsl:text>ORDERBEKRÄFTELSE&#10;</xsl:text>
    <xsl:value-of select="concat(r:OrderInfo/r:OrderNumber/r:Name, ' ', r:OrderInfo/r:OrderNumber/r:Value, '&#10;', r:OrderInfo/r:DiningPreference/r:Value, '&#10;')"/>
    <xsl:for-each select="r:OrderInfo/r:OrderItems/r:OrderItem">
      <xsl:value-of select="concat(r:Quantity, ' ', r:Name, '&#10;')"/>
      <xsl:for-each select="r:SubItems/r:OrderSubItem"><xsl:value-of select="concat('  ', r:Name, '&#10;')"/></xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="r:Footer/r:TextRows/*"><xsl:value-of select="concat(., '&#10;')"/></xsl:for-each>
  </xsl:template>
</xsl:stylesheet>
