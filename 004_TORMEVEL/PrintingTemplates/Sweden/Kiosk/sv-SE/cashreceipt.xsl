<?xml version="1.0" encoding="utf-8"?>
<!-- Cash receipt (kvitto) of the spooler printers, kiosk and restaurant, over the IntermediateReceipt that
     WindowsPrintSpoolerPrintingHandler serialises; also embedded as CashReceipt (the zero receipt's name). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="Name"><xsl:value-of select="."/><xsl:text> </xsl:text><xsl:value-of select="../Value"/><xsl:text>&#10;</xsl:text></xsl:template>
  <xsl:template match="TextRows/string"><xsl:value-of select="."/><xsl:text>&#10;</xsl:text></xsl:template>
  <xsl:template match="/IntermediateReceipt">
    <xsl:apply-templates select="Header/TextRows/string | CustomerInfo/TextRows/string"/>
    <xsl:text>KVITTO&#10;</xsl:text>
    <xsl:apply-templates select="OrderInfo/OrderNumber/Name"/>
    <xsl:value-of select="OrderInfo/DiningPreference/Value"/><xsl:text>&#10;</xsl:text>
    <xsl:for-each select="OrderInfo/OrderItems/OrderItem">
      <xsl:value-of select="concat(Quantity, ' ', Name, ' ', format-number(Value, '0.00'), '&#10;')"/>
      <xsl:for-each select="SubItems/OrderSubItem"><xsl:value-of select="concat('  ', Name, '&#10;')"/></xsl:for-each>
    </xsl:for-each>
    <xsl:value-of select="concat(OrderInfo/OrderValue/Name, ' ', format-number(OrderInfo/OrderValue/Value, '0.00'), '&#10;')"/>
    <xsl:for-each select="OrderInfo/TaxItems/TaxItem">
      <xsl:value-of select="concat(TaxAmount/Name, ' ', TaxRate/Value * 100, '% ', format-number(TaxAmount/Value, '0.00'), '&#10;')"/>
    </xsl:for-each>
    <xsl:value-of select="concat(OrderInfo/NetAmount/Name, ' ', format-number(OrderInfo/NetAmount/Value, '0.00'), '&#10;')"/>
    <xsl:value-of select="concat(PaymentInfo/CardIssuerName/Value, ' ', PaymentInfo/CardNumber/Value, ' ', PaymentInfo/PaymentCompleted/Value, '&#10;')"/>
    <xsl:apply-templates select="PaymentInfo/*[Value != '']/Name[. != '']"/>
    <xsl:apply-templates select="Footer/TextRows/string | EndNotes/TextRows/string"/>
    <xsl:text>[Paper-cut:partial]</xsl:text>
  </xsl:template>
</xsl:stylesheet>
