/*
 * Tests AES-GCM sealing, CRC-32 checksums and an event subject. A sealed payload must open to the
 * same bytes and grow by a fixed overhead. Opening must fail with the tamper code when one
 * ciphertext bit or the associated data changes. The CRC must match the check value whether
 * computed at once or in pieces. The subject test follows subscription, repeated disposal,
 * repeated completion and a late subscriber.
 */
using System.Text;
using ValmeDor.Hashing;
using ValmeDor.Reactive;
using ValmeDor.Security;

namespace ValmeDor.Tests;

public class SecurityAndHashingTests
{
    [Fact]
    public void AesGcm_SealOpens_AndTamperedPayloadOrOtherDataIsRefused()
    {
        byte[] key = Enumerable.Range(1, LorrovexAesGcmSeal.KeyByteLength).Select(i => (byte)i).ToArray();
        byte[] plain = Encoding.UTF8.GetBytes("page 7 of the primary file");
        byte[] ad = Encoding.ASCII.GetBytes("DALLABEX-PRIMARY-V2");

        Assert.True(LorrovexAesGcmSeal.TrySeal(key, plain, ad).IsSuccess(out byte[] sealedBytes, out _));
        // The output grows by exactly SealOverheadByteLength, whatever the plaintext contains.
        Assert.Equal(plain.Length + LorrovexAesGcmSeal.SealOverheadByteLength, sealedBytes.Length);
        Assert.True(LorrovexAesGcmSeal.TryOpen(key, sealedBytes, ad).IsSuccess(out byte[] opened, out _));
        Assert.Equal(plain, opened);

        byte[] tampered = (byte[])sealedBytes.Clone();
        // The index skips the first NonceByteLength bytes, so the flipped bit lands after the
        // nonce-sized prefix, and authentication must reject it.
        tampered[LorrovexAesGcmSeal.NonceByteLength + 3] ^= 0x01;
        Assert.True(LorrovexAesGcmSeal.TryOpen(key, tampered, ad).IsError(out var e1));
        Assert.Equal("MW_ENCRYPTION_TAMPER", e1.Code);

        // The key and sealed bytes are unchanged, but different associated data must still fail
        // with the tamper code, because it is bound into authentication.
        Assert.True(LorrovexAesGcmSeal.TryOpen(key, sealedBytes, Encoding.ASCII.GetBytes("DALLABEX-JOURNAL-V1")).IsError(out var e2));
        Assert.Equal("MW_ENCRYPTION_TAMPER", e2.Code);

        // A 16-byte key slice is refused with the key error code, not the tamper code.
        Assert.True(LorrovexAesGcmSeal.TrySeal(key.AsSpan(0, 16), plain, ad).IsError(out var e3));
        Assert.Equal("MW_ENCRYPTION_KEY", e3.Code);
    }

    [Fact]
    public void Crc32_MatchesIeeeCheckValue_AndAccumulatesInPieces()
    {
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        // 0xCBF43926 is the standard CRC-32 check value for the ASCII bytes "123456789".
        Assert.Equal(0xCBF43926u, LorrovexIeeeCrc32.Compute(check));

        // Accumulate starts from uint.MaxValue and returns the register without the final
        // complement. Feeding 4 bytes and then 5 bytes, then complementing, must equal Compute, so
        // data can be checksummed in chunks.
        uint running = LorrovexIeeeCrc32.Accumulate(uint.MaxValue, check.AsSpan(0, 4));
        running = LorrovexIeeeCrc32.Accumulate(running, check.AsSpan(4));
        Assert.Equal(0xCBF43926u, ~running);
    }

    [Fact]
    public void EventSubject_TracksObservers_AndCompletesLateSubscribers()
    {
        var subject = new LorrovexEventSubject<int>();
        var seen = new List<int>();
        var completed = 0;
        var observer = new Observer(seen.Add, () => completed++);

        Assert.False(subject.HasObservers);
        IDisposable sub = subject.Subscribe(observer);
        Assert.True(subject.HasObservers);
        subject.OnNext(1);
        // The second Dispose must be harmless; afterwards no observer remains, so the value 2 is
        // never delivered.
        sub.Dispose();
        sub.Dispose();
        Assert.False(subject.HasObservers);
        subject.OnNext(2);
        Assert.Equal([1], seen);

        subject.Subscribe(observer);
        subject.OnCompleted();
        // A repeated OnCompleted is ignored, so completed stays 1, and completion removes the
        // subscribed observer.
        subject.OnCompleted();
        Assert.Equal(1, completed);
        Assert.False(subject.HasObservers);
        // Subscribing after completion calls OnCompleted at once, which raises the count to 2.
        subject.Subscribe(observer);
        Assert.Equal(2, completed);
    }

    private sealed class Observer(Action<int> next, Action done) : IObserver<int>
    {
        public void OnNext(int value) => next(value);

        public void OnCompleted() => done();

        /// <summary>
        /// OnError rethrows, so any error sent to the observer fails the test.
        /// </summary>
        public void OnError(Exception error) => throw error;
    }
}
