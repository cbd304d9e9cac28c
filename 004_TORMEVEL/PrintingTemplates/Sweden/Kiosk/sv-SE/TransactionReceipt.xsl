<?xml version="1.0" encoding="utf-8"?>
<!-- Card terminal receipt of a failed payment on the spooler's kiosk printer: the handler puts the terminal's
     text in place of [transactionReceiptText]. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="text" encoding="utf-8"/>
  <xsl:template match="/IntermediateReceipt">
    <xsl:value-of select="concat(PaymentInfo/StoreId/Name, ' ', PaymentInfo/StoreId/Value, '&#10;')"/>
    <xsl:text>[transactionReceiptText]&#10;[Paper-cut:full]</xsl:text>
  </xsl:template>
</xsl:stylesheet>
