/*
 * Plain data holder for a news entry's title, date and link, each a string that defaults to empty.
 */
namespace LauncherSolneRo;

public class NewsItem
{
    public string Title { get; set; } = "";
    public string Date  { get; set; } = "";
    public string Link  { get; set; } = "";
}
