<?xml version="1.0" encoding="utf-8"?>
<!-- Test data: a minimal kiosk cash receipt over the IntermediateReceipt the spooler printing handler serialises. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/IntermediateReceipt">
    <xsl:for-each select="Header/TextRows/string"><xsl:value-of select="."/><xsl:text>&#10;</xsl:text></xsl:for-each>
    <xsl:value-of select="OrderInfo/OrderNumber/Name"/><xsl:text> </xsl:text><xsl:value-of select="OrderInfo/OrderNumber/Value"/><xsl:text>&#10;</xsl:text>
    <xsl:value-of select="OrderInfo/DiningPreference/Value"/><xsl:text>&#10;</xsl:text>
    <xsl:for-each select="OrderInfo/OrderItems/OrderItem">
      <xsl:value-of select="Quantity"/><xsl:text> </xsl:text><xsl:value-of select="Name"/><xsl:text> </xsl:text><xsl:value-of select="Value"/><xsl:text>&#10;</xsl:text>
      <xsl:for-each select="SubItems/OrderSubItem"><xsl:text>  </xsl:text><xsl:value-of select="Name"/><xsl:text>&#10;</xsl:text></xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="OrderInfo/TaxItems/TaxItem">
      <xsl:value-of select="TaxAmount/Name"/><xsl:text> </xsl:text><xsl:value-of select="TaxRate/Value"/><xsl:text> </xsl:text><xsl:value-of select="TaxAmount/Value"/><xsl:text>&#10;</xsl:text>
    </xsl:for-each>
    <xsl:value-of select="OrderInfo/OrderValue/Name"/><xsl:text> </xsl:text><xsl:value-of select="OrderInfo/OrderValue/Value"/><xsl:text>&#10;</xsl:text>
    <xsl:value-of select="PaymentInfo/CardIssuerName/Value"/><xsl:text> </xsl:text><xsl:value-of select="PaymentInfo/CardNumber/Value"/><xsl:text>&#10;</xsl:text>
    <xsl:text>[Paper-cut:partial]</xsl:text>
  </xsl:template>
</xsl:stylesheet>
