/*
 * Checks that the clipboard wrapper hands readers copies of its bytes and exposes an ownership
 * marker format carrying its token. It also checks that the shared payload is wiped only by
 * DisposeUnpublished, not by plain Dispose.
 */
using Avalonia.Input;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class ClipboardOwnedDataTransferTests
{
    [Fact]
    public void ReadersGetCopiesAndTheMarkerAndOnlyAnUnpublishedDisposeClearsThePayload()
    {
        var html = DataFormat.CreateBytesPlatformFormat("text/html");
        var bytes = "<b>x</b>"u8.ToArray();
        var item = new DataTransferItem();
        item.Set(html, bytes);
        var data = new DataTransfer();
        data.Add(item);
        var payload = new ClipboardNativePayload(new Dictionary<string, byte[]> { ["text/html"] = bytes });
        var owned = new ClipboardOwnedDataTransfer(data, payload);

        var read = (byte[])((IDataTransfer)owned).Items[0].TryGetRaw(html)!;
        Assert.Equal(bytes, read);
        // A distinct array shows the reader got a copy rather than the stored buffer.
        Assert.NotSame(bytes, read);
        Assert.Contains(owned.OwnershipFormat, owned.Formats);
        Assert.Equal(owned.OwnershipToken, (byte[])((IDataTransfer)owned).Items[0].TryGetRaw(owned.OwnershipFormat)!);
        Assert.True(ClipboardOwnedDataTransfer.IsOwnershipMarkerFormat(owned.OwnershipFormat.Identifier));

        // Plain Dispose leaves the caller's array intact; DisposeUnpublished then zeroes it in
        // place.
        owned.Dispose();
        Assert.Equal("<b>x</b>"u8.ToArray(), bytes);
        owned.DisposeUnpublished();
        Assert.All(bytes, b => Assert.Equal(0, b));
    }
}
