<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a generated report (GoldfishReport.Generate) into HTML; ViewReport passes the footer. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes"/>
  <xsl:param name="footerProduct"/>
  <xsl:param name="footerTracking"/>

  <xsl:template match="/report">
    <html>
      <head>
        <meta http-equiv="Content-Type" content="text/html; charset=utf-8"/>
        <title><xsl:value-of select="title"/></title>
        <link rel="stylesheet" type="text/css" href="{@style}"/>
      </head>
      <body>
        <xsl:apply-templates/>
        <div class="footer">
          <xsl:value-of select="$footerProduct"/>
          <xsl:text> </xsl:text>
          <xsl:value-of select="$footerTracking"/>
        </div>
      </body>
    </html>
  </xsl:template>

  <xsl:template match="title">
    <h1><xsl:value-of select="."/></h1>
  </xsl:template>

  <xsl:template match="image">
    <img src="{normalize-space(.)}">
      <xsl:if test="@width"><xsl:attribute name="width"><xsl:value-of select="@width"/></xsl:attribute></xsl:if>
      <xsl:if test="@height"><xsl:attribute name="height"><xsl:value-of select="@height"/></xsl:attribute></xsl:if>
    </img>
  </xsl:template>

  <xsl:template match="text">
    <p class="text"><xsl:apply-templates/></p>
  </xsl:template>

  <xsl:template match="label">
    <p class="label" style="{@style}"><xsl:apply-templates/></p>
  </xsl:template>

  <xsl:template match="section">
    <div class="section">
      <xsl:if test="@name"><h2><xsl:value-of select="@name"/></h2></xsl:if>
      <xsl:apply-templates/>
    </div>
  </xsl:template>

  <xsl:template match="group">
    <div class="group">
      <xsl:if test="string(@name)"><h2><xsl:value-of select="@name"/></h2></xsl:if>
      <xsl:apply-templates/>
    </div>
  </xsl:template>

  <xsl:template match="table">
    <div class="table"><xsl:apply-templates/></div>
  </xsl:template>

  <xsl:template match="data">
    <table>
      <xsl:if test="info">
        <thead><tr><xsl:for-each select="info/type"><th><xsl:value-of select="."/></th></xsl:for-each></tr></thead>
      </xsl:if>
      <tbody><xsl:apply-templates select="measurement"/></tbody>
    </table>
  </xsl:template>

  <xsl:template match="measurement">
    <tr><xsl:apply-templates select="value"/></tr>
  </xsl:template>

  <xsl:template match="value">
    <td style="{@style}"><xsl:apply-templates/></td>
  </xsl:template>

  <xsl:template match="*">
    <div class="{local-name()}"><xsl:apply-templates/></div>
  </xsl:template>
</xsl:stylesheet>
