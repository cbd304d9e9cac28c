<?xml version="1.0" encoding="utf-8"?>
<!-- Order confirmation of the spooler's kiosk printer, over the IntermediateReceipt that
     WindowsPrintSpoolerPrintingHandler serialises. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/IntermediateReceipt">
    <xsl:for-each select="Header/TextRows/string"><xsl:value-of select="concat(., '&#10;')"/></xsl:for-each>
    <xsl:text>ORDERBEKRÄFTELSE&#10;</xsl:text>
    <xsl:value-of select="concat(OrderInfo/OrderNumber/Name, ' ', OrderInfo/OrderNumber/Value, '&#10;', OrderInfo/DiningPreference/Value, '&#10;')"/>
    <xsl:for-each select="OrderInfo/OrderItems/OrderItem">
      <xsl:value-of select="concat(Quantity, ' ', Name, '&#10;')"/>
      <xsl:for-each select="SubItems/OrderSubItem"><xsl:value-of select="concat('  ', Name, '&#10;')"/></xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="Footer/TextRows/string"><xsl:value-of select="concat(., '&#10;')"/></xsl:for-each>
    <xsl:text>[Paper-cut:partial]</xsl:text>
  </xsl:template>
</xsl:stylesheet>
