<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" omit-xml-declaration="yes"/>
  <xsl:param name="name" required="yes"/>
  <xsl:param name="city"/>
  <xsl:template match="/"><order name="{$name}" city="{$city}"/></xsl:template>
</xsl:stylesheet>
