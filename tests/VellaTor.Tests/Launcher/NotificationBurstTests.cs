/*
 * Exercises how a notification burst sums weights and summarises distinct bodies, and how the
 * share-link cap suffix is built.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class NotificationBurstTests
{
    [Fact]
    public void AttentionBody_NamesTheFirstDistinctBodyAndCountsTheOthers()
    {
        var burst = new NotificationBurst();
        burst.Add("File received", "a.txt from Laptop", 1);
        burst.Add("File received", "b.txt from Laptop", 2);
        burst.Add("File received", "a.txt from Laptop", 1);
        burst.Add("File received", "c.txt from Phone", 1);

        // Count adds each Add's third argument, 1+2+1+1 = 5, while the summary counts distinct
        // bodies: a, b and c give the first plus 2 more, and the repeated a adds nothing.
        Assert.Equal(5, burst.Count);
        Assert.Equal("a.txt from Laptop and 2 more", burst.AttentionBody());
    }

    [Fact]
    public void ShareLinkCapSuffix_ReadsItsUnitFromTheStringTable()
    {
        Assert.Equal(" / 5 (downloads)", ShareLinkCapText.Suffix(5));
        // A null cap gives an empty suffix.
        Assert.Equal("", ShareLinkCapText.Suffix(null));
    }
}
