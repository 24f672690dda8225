<?xml version="1.0" encoding="utf-8"?>
<!-- Copies the persist store without the attributes marked confidential="true". -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="stripBackupNoConfidential.xslt"/>
  <xsl:template match="*[@confidential='true']"/>
</xsl:stylesheet>
