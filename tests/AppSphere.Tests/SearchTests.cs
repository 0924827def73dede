/*
 * Launcher search: pinyin from the embedded table, initials and aliases through
 * AppSearchService.Search, then the score tiers and the index cache rules it rests on.
 */
namespace AppSphere.Tests;

public class SearchTests
{
    [Fact]
    public void SearchFindsNamesByPinyinInitialsAndAlias()
    {
        var weChat = new LauncherItem { Name = "微信" };
        var notepad = new LauncherItem { Name = "记事本", SearchAliases = ["notepad"] };
        var items = new[] { notepad, weChat };
        Assert.True(AppSearchService.IsPinyinDataAvailable);
        Assert.Equal([weChat], AppSearchService.Search(items, "wx"));
        Assert.Equal([weChat], AppSearchService.Search(items, "weixin"));
        Assert.Equal([notepad], AppSearchService.Search(items, "Note"));
        Assert.Equal(items, AppSearchService.Search(items, " - "));
    }

    [Fact]
    public void ExactNameBeatsExactAliasWhichBeatsNamePrefix()
    {
        var prefix = new LauncherItem { Name = "Codex" };
        var alias = new LauncherItem { Name = "编辑器", SearchAliases = ["code"] };
        var exact = new LauncherItem { Name = "Code" };
        Assert.Equal([exact, alias, prefix], AppSearchService.Search([prefix, alias, exact], "code"));
    }

    [Theory]
    [InlineData("音乐", "yinle", 34)] // a non-preferred reading of a whole name
    [InlineData("微信", "weix", 40)]  // full pinyin prefix
    [InlineData("微信", "xin", 50)]   // full pinyin contains
    [InlineData("音乐", "le", 54)]    // readings from a later character
    public void PinyinScoreTiers(string name, string query, int score) =>
        Assert.Equal(score, AppSearchService.GetMatchScore(Guid.NewGuid(), name, null, query));

    [Fact]
    public void RenamedItemIsNotFoundByItsOldReadings()
    {
        var id = Guid.NewGuid();
        Assert.Equal(32, AppSearchService.GetMatchScore(id, "微信", null, "wx"));
        Assert.Equal(-1, AppSearchService.GetMatchScore(id, "钉钉", null, "wx"));
        Assert.Equal(1, AppSearchService.GetMatchScore(id, "钉钉", ["wx"], "wx"));
    }
}
