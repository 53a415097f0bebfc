/*
 * Checks the pure helpers of CatalogUi: year lists parsed, deduplicated, sorted and bounded, the
 * sort options per section, country names by code, and the shipped options rows the remote relies
 * on.
 */
using DradeVel.Windows;

namespace DradeVel.Tests;

public class CatalogUiTests
{
    [Fact]
    public void YearsAreSortedDistinctAndInRange()
    {
        // The non-number x is dropped and the repeated 2001 appears once, in ascending order.
        Assert.Equal("1999,2001", CatalogUi.Years("2001,x,1999,2001"));
        // 1700 and 3000 both fall outside the accepted range, leaving an empty string.
        Assert.Equal("", CatalogUi.Years("1700,3000"));
        Assert.Empty(CatalogUi.YearArray(""));
        Assert.Equal([2020, 2024], CatalogUi.YearArray("2024,2020").Select(x => (int)x!));
    }

    [Fact]
    public void DailySortIsOfferedOnlyForRotatingSections()
    {
        Assert.Equal(6, CatalogUi.Sorts("movies").Count());
        Assert.Equal(5, CatalogUi.Sorts("best").Count());
        Assert.DoesNotContain(CatalogUi.Sorts("uhd"), x => x["id"]!.ToString() == "daily");
    }

    [Fact]
    public void CountryNamesFixedThenFromTheSystemThenTheCode()
    {
        Assert.Equal("СССР", CatalogUi.Country("SU"));
        Assert.Equal("Соединенные Штаты", CatalogUi.Country("US"));
        // An unknown code comes back unchanged as the last fallback.
        Assert.Equal("??", CatalogUi.Country("??"));
    }

    [Fact]
    public void ShippedOptionsNameEverySectionTheRemoteMayOpen()
    {
        string[] sections = [.. CatalogUi.Rows("sections").Select(x => x["id"]!.ToString())];
        Assert.Equal(["new", "hot", "movies", "series", "ru", "animation", "animationtv", "shows", "best", "uhd", "favorite", "history"], sections);
        Assert.Contains(CatalogUi.Rows("genres"), x => x["id"]!.ToString() == "0");
        Assert.All(CatalogUi.Rows("sorts"), x => Assert.False(string.IsNullOrEmpty(x["name"]?.ToString())));
    }
}
