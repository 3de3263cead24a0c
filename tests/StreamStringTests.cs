/*
 * Checks StreamString's framing in a shared memory region: a two-byte length, high byte first,
 * then UTF-16 text, read back directly and through BeginRead, and cut where the length field can't
 * count further.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Xunit;

namespace ProcessCommunication.Tests
{
    public class StreamStringTests
    {
        [Fact]
        public void WritesByteCountThenUtf16AndReadsItBack()
        {
            var text = new string('é', 150);
            using (var region = MemoryMappedFile.CreateOrOpen(Guid.NewGuid().ToString(), 65535))
            using (var stream = region.CreateViewStream())
            {
                var streamString = new StreamString(stream);
                Assert.False(streamString.DoesStreamContainData());

                // 150 chars of é are 300 UTF-16 bytes, plus 2 for the length: 302.
                Assert.Equal(302, streamString.WriteString(text));

                stream.Position = 0;
                // 300 is 1 * 256 + 44; é, U+00E9, follows as 0xE9 then 0.
                Assert.Equal(new[] { 1, 44, 0xE9, 0 }, new[] { stream.ReadByte(), stream.ReadByte(), stream.ReadByte(), stream.ReadByte() });
                Assert.True(streamString.DoesStreamContainData());
                Assert.Equal(text, streamString.ReadString());
                stream.Position = 0;
                string read = null;
                var done = new ManualResetEventSlim();
                streamString.BeginRead(result => { read = result; done.Set(); });
                // BeginRead delivers its result through the callback, so the test waits up to two
                // seconds for it.
                Assert.True(done.Wait(2000));
                Assert.Equal(text, read);

                streamString.ClearStream();
                Assert.False(streamString.DoesStreamContainData());
            }
        }

        [Fact]
        public void WriteStringCutsTextLongerThan65535Bytes()
        {
            using (var region = MemoryMappedFile.CreateOrOpen(Guid.NewGuid().ToString(), 90000))
            using (var stream = region.CreateViewStream())
            {
                // 40000 chars are 80000 bytes; the returned count is 80002, but the position and
                // the length bytes show 65535 were written.
                Assert.Equal(80002, new StreamString(stream).WriteString(new string('x', 40000)));

                Assert.Equal(2 + 65535, stream.Position);
                stream.Position = 0;
                Assert.Equal(new[] { 255, 255 }, new[] { stream.ReadByte(), stream.ReadByte() });
            }
        }
    }
}
