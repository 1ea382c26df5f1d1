<?xml version="1.0"?>
<!-- Stands in for the XAML compiler's generated code (see Xaml.targets). -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <xsl:output method="text"/>
  <xsl:param name="file"/>
  <xsl:template match="/*[@x:Class]">
#pragma warning disable CS0649 // the x:Name fields are set by Application.LoadComponent
namespace <xsl:value-of select="substring-before(@x:Class, '.')"/>
{
    partial class <xsl:value-of select="substring-after(@x:Class, '.')"/>
    {<xsl:for-each select="//*[@x:Name]">
        private global::Windows.UI.Xaml.Controls.<xsl:value-of select="concat(local-name(), ' ', @x:Name)"/>;</xsl:for-each>

        public void InitializeComponent() => global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///<xsl:value-of select="$file"/>"));
<xsl:if test="local-name() = 'Application'">
        static void Main(string[] args) => global::Windows.UI.Xaml.Application.Start(p => new <xsl:value-of select="substring-after(@x:Class, '.')"/>());
</xsl:if>    }
}
</xsl:template>
</xsl:stylesheet>
