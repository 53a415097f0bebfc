/*
 * Covers the static helpers of Data, each pinned to one input and its exact output. They pull a
 * torrent's info hash from a magnet, pick a release name, flag cam and telesync rips and read
 * quality. They also format clocks, sizes and query strings and run the JSON store under
 * Data.Root.
 */
using System.Text.Json.Nodes;
using DradeVel.Windows;

namespace DradeVel.Tests;

public class DataTests
{
    [Fact]
    public void TorrentHashReadsHexAndBase32AndRefusesTheRest()
    {
        Assert.Equal("c12fe1c06bba254a9dc9f519b335aa7c1367a88a",
            Data.TorrentHash("magnet:?xt=urn:btih:C12FE1C06BBA254A9DC9F519B335AA7C1367A88A&dn=x"));
        // The same 20 bytes written in base32.
        Assert.Equal("c12fe1c06bba254a9dc9f519b335aa7c1367a88a",
            Data.TorrentHash("magnet:?dn=x&xt=urn:btih:YEX6DQDLXISUVHOJ6UM3GNNKPQJWPKEK"));
        // Four hex digits match neither the 40-character hex form nor the 32-character base32
        // form, so the result is empty.
        Assert.Equal("", Data.TorrentHash("magnet:?xt=urn:btih:1234"));
        // Only magnet links count, even with a valid btih value, and a urn other than btih is
        // refused as well.
        Assert.Equal("", Data.TorrentHash("http://example.invalid/?xt=urn:btih:C12FE1C06BBA254A9DC9F519B335AA7C1367A88A"));
        Assert.Equal("", Data.TorrentHash("magnet:?xt=urn:sha1:C12FE1C06BBA254A9DC9F519B335AA7C1367A88A"));
    }

    [Fact]
    public void ReleaseNameTakesALongerDnOrTheLinkSlug()
    {
        Assert.Equal("Film.2020.1080p.WEB-DL", Data.ReleaseName(new JsonObject
            { ["name"] = "Film", ["magnet"] = "magnet:?xt=urn:btih:a&dn=Film.2020.1080p.WEB-DL" }));
        // A bare domain in dn is not a name.
        Assert.Equal("Film", Data.ReleaseName(new JsonObject
            { ["name"] = "Film", ["magnet"] = "magnet:?xt=urn:btih:a&dn=tracker.example.org" }));
        // With no usable dn the link's slug becomes the name: the episode range gets an en dash
        // and iz is written as из.
        Assert.Equal("Show [1x02–05 из 10] lostfilm", Data.ReleaseName(new JsonObject
            { ["name"] = "Show", ["link"] = "https://t.example/torrent/123/show-1x02-05-iz-10-lostfilm" }));
        Assert.Equal("Film 2019", Data.ReleaseName(new JsonObject
            { ["name"] = "Film 2019", ["link"] = "https://t.example/torrent/5/film-2019-bdrip" }));
    }

    [Fact]
    public void CamAndTelesyncAreFlaggedButMpegTsIsNot()
    {
        Assert.True(Data.IsCamOrTs(new JsonObject { ["name"] = "Film 2024 CAMRip" }));
        Assert.True(Data.IsCamOrTs(new JsonObject { ["name"] = "Film.2024.HDTS.x264" }));
        // The TS inside MPEG-TS does not count as telesync, and Camels shows that cam inside an
        // ordinary word is not flagged.
        Assert.False(Data.IsCamOrTs(new JsonObject { ["name"] = "Film 2024 WEB-DL MPEG-TS" }));
        Assert.False(Data.IsCamOrTs(new JsonObject { ["name"] = "Cats and Camels 2024" }));
    }

    [Fact]
    public void QualityComesFromCodeHeightOrName()
    {
        // A quality code of 300 reads as 4K while 720 is taken as a height; with no code the name
        // is searched, and DVDRip yields a dash.
        Assert.Equal("4K", Data.Quality(new JsonObject { ["name"] = "x", ["quality"] = 300 }));
        Assert.Equal("1080p", Data.Quality(new JsonObject { ["name"] = "Film 1080p" }));
        Assert.Equal("720p", Data.Quality(new JsonObject { ["name"] = "x", ["quality"] = 720 }));
        Assert.Equal("—", Data.Quality(new JsonObject { ["name"] = "Film DVDRip" }));
    }

    [Fact]
    public void ClockSizesAndUrlFields()
    {
        // 3,661,000 ms is 1 h 1 min 1 s; negative input is shown as zero.
        Assert.Equal("01:01:01", Data.Clock(3_661_000));
        Assert.Equal("00:00:00", Data.Clock(-5));
        // 524,288,000 is exactly 500 × 1,048,576, so sizes use binary units; 1,610,612,736 is 1.5
        // × 1,073,741,824, formatted with the current culture's decimal separator, hence the
        // interpolated expectation.
        Assert.Equal("500 МБ", Data.Bytes(524_288_000));
        Assert.Equal($"{1.5:0.00} ГБ", Data.Bytes(1_610_612_736));
        // Values are percent-escaped, the space as %20 and & as %26, and pairs are joined with &.
        Assert.Equal("q=a%20b%26c&n=1", Data.Url(("q", "a b&c"), ("n", "1")));
    }

    [Fact]
    public void SettingsSurviveSaveAndAMalformedFileReadsEmpty()
    {
        Data.Save("data-test.json", new JsonObject { ["cache"] = 256 });
        Assert.Equal(256, Data.Number(Data.Read("data-test.json"), "cache"));
        // Written directly rather than through Save, so the file holds invalid JSON; Read then
        // returns an empty object instead of throwing.
        File.WriteAllText(Path.Combine(Data.Root, "broken-test.json"), "{not json");
        Assert.Empty(Data.Read("broken-test.json"));
    }
}
