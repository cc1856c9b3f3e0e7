using DrabeRen.Framework.Globalization;
using Xunit;

namespace DrabeRen.Tests
{
    public class LocaleTests
    {
        // Tokens found in editor/resources/locales/zh.locale are translated and joined,
        // others come back unchanged; the localized attributes translate through the same table.
        [Fact]
        public void TokensInTheLocaleAreTranslatedOthersKept()
        {
            Boot.Up();
            Assert.Equal("剖切盒", Translator.Get("Section Box"));
            Assert.Equal("项目Unknown视图", Translator.Get("Project", "Unknown", "View"));
            Assert.Equal("project", Translator.Get("project"));
            Assert.Equal("组名称", new LocalizedDisplayNameAttribute("Group", "Name").DisplayName);
            Assert.Equal("隐藏", new LocalizedDescriptionAttribute("Hide").Description);
            Assert.Equal("类别", new LocalizedCategoryAttribute("Category").Category);
            Assert.Equal("参数Other", new LocalizedCategoryAttribute("Parameters", "Other").Category);
        }
    }
}
