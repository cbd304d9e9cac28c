<?xml version="1.0" encoding="utf-8"?>
<!-- Cash receipt for the RENVIDEX kiosk web service's printers, kiosk and restaurant (RenvidexPrintingHandler uploads
     it): applied to the <receipt> that PrintReceipt sends, in the data contract namespace of the receipt classes. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:r="http://schemas.datacontract.org/2004/07/TORMEVEL.Contracts.Receipts">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="r:Name"><xsl:value-of select="concat(., ' ', ../r:Value, '&#10;')"/></xsl:template>
  <xsl:template match="r:TextRows/*"><xsl:value-of select="concat(., '&#10;')"/></xsl:template>
  <xsl:template match="/*">
    <xsl:apply-templates select="r:Header/r:TextRows/*"/>
    <xsl:apply-templates select="r:CustomerInfo/r:TextRows/*"/>
    <xsl:value-of select="concat(r:Heading, '&#10;')"/>
    <xsl:apply-templates select="r:OrderInfo/r:OrderNumber/r:Name"/>
    <xsl:value-of select="concat(r:OrderInfo/r:DiningPreference/r:Value, '&#10;')"/>
    <xsl:for-each select="r:OrderInfo/r:OrderItems/r:OrderItem">
      <xsl:value-of select="concat(r:Quantity, ' ', r:Name, ' ', format-number(r:Value, '0.00'), '&#10;')"/>
      <xsl:for-each select="r:SubItems/r:OrderSubItem"><xsl:value-of select="concat('  ', r:Name, '&#10;')"/></xsl:for-each>
    </xsl:for-each>
    <xsl:value-of select="concat(r:OrderInfo/r:OrderValue/r:Name, ' ', format-number(r:OrderInfo/r:OrderValue/r:Value, '0.00'), '&#10;')"/>
    <xsl:for-each select="r:OrderInfo/r:TaxItems/r:TaxItem">
      <xsl:value-of select="concat(r:TaxAmount/r:Name, ' ', r:TaxRate/r:Value * 100, '% ', format-number(r:TaxAmount/r:Value, '0.00'), '&#10;')"/>
    </xsl:for-each>
    <xsl:value-of select="concat(r:PaymentInfo/r:CardIssuerName/r:Value, ' ', r:PaymentInfo/r:CardNumber/r:Value, ' ', r:PaymentInfo/r:PaymentCompleted/r:Value, '&#10;')"/>
    <xsl:apply-templates select="r:PaymentInfo/*[r:Value != '']/r:Name[. != '']"/>
    <xsl:apply-templates select="r:Footer/r:TextRows/*"/>
    <xsl:apply-templates select="r:EndNotes/r:TextRows/*"/>
  </xsl:template>
</xsl:stylesheet>
