using Welvarex.Infrastructure.Fmpx;

namespace Welvarex.Tests.Fmpx;

public class FmpxWireTests
{
    [Fact]
    public void Proto_writer_and_reader_round_trip()
    {
        var domain = new FmpxDomainInfo(0, "welvarex.test", true, FmpxDomainState.Active, 1_900_000_000, -3, false,
            true, 1500, "EUR", 1, false, "");
        var sent = new FmpxAuthOk(7, "s-1", 42, -1, ["mail", ""], "ann@welvarex.test", "tok", 1_800_000_000, domain);

        var back = FmpxMessages.DecodeAuthOk(FmpxMessages.EncodeAuthOk(sent));

        Assert.Equal((7u, "s-1", 42ul, -1L, "tok"), (back.Ctx, back.SessionId, back.UserId, back.ExpiresAtUnix, back.RefreshToken));
        Assert.Equal(["mail", ""], back.Permissions);
        Assert.Equal(domain, back.Domain);
    }

    [Theory]
    [InlineData(new byte[] { 0x08, 0x80 })]             // varint cut short
    [InlineData(new byte[] { 0x12, 0x05, 0x61 })]       // length runs past the end
    [InlineData(new byte[] { 0x0B })]                   // wire type 3 (group start)
    [InlineData(new byte[] { 0x0C })]                   // wire type 4 (group end)
    public void Proto_reader_rejects_malformed_input(byte[] data)
    {
        Assert.Throws<ProtoFormatException>(() => FmpxMessages.DecodeAuthOk(data));
    }

    [Theory]
    [InlineData(0, 0x58, FmpxViolation.BadMagic)]
    [InlineData(4, 2, FmpxViolation.BadVersion)]
    [InlineData(5, 0x84, FmpxViolation.BadFlags)]
    [InlineData(12, 1, FmpxViolation.FrameTooBig)]
    public async Task Frame_reader_rejects_broken_headers(int offset, byte value, FmpxViolation violation)
    {
        var buffer = new MemoryStream();
        await FmpxFrame.Request(FmpxOpcode.Ping, 1, [1, 2, 3]).WriteAsync(buffer, CancellationToken.None);
        var bytes = buffer.ToArray();
        bytes[offset] = value;

        var ex = await Assert.ThrowsAsync<FmpxProtocolException>(
            () => FmpxFrame.ReadAsync(new MemoryStream(bytes), 1024, CancellationToken.None));
        Assert.Equal(violation, ex.Violation);
    }
}
