<?xml version="1.0" encoding="utf-8"?>
<!-- Limited-size backup: copies the persist store without the attributes marked confidential="true". -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:import href="stripBackupConfidential.xslt"/>
</xsl:stylesheet>
