<?xml version="1.0" encoding="utf-8"?>
<!-- Functoid TypeIdentifiant: the category of the identifier whose occurrence is Functoids/@Index. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/">
    <xsl:variable name="type" select="(//Identifiant)[position() = number(//Functoids/@Index)]/cType" />
    <Result><xsl:value-of select="//Functoids/TypeIdentifiant[@code = $type]/@libelle" /></Result>
  </xsl:template>
</xsl:stylesheet>
