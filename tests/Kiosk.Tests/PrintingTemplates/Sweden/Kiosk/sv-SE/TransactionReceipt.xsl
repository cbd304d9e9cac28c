<?xml version="1.0" encoding="utf-8"?>
<!-- Test data: a minimal card-terminal transaction receipt; the handler puts the terminal's text in place of the marker. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/IntermediateReceipt">
    <xsl:value-of select="PaymentInfo/StoreId/Name"/><xsl:text> </xsl:text><xsl:value-of select="PaymentInfo/StoreId/Value"/><xsl:text>&#10;[transactionReceiptText]&#10;[Paper-cut:full]</xsl:text>
  </xsl:template>
</xsl:stylesheet>
