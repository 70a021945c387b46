/*
 * Reads a file or HTTP body into memory as strict UTF-8 text, with a cap on its size in bytes, and
 * throws BoundedInputException when the input is larger. ReadFile takes the synchronous ReadStream
 * and CopyToLimit path. ReadHttpContentAsync first checks the declared Content-Length and then
 * streams the body through ReadStreamAsync. Both loops copy 81920-byte chunks into a MemoryStream
 * and check the limit before each write. They share ValidateLimit and Decode.
 */
using System.Net.Http;
using System.Text;

namespace PropertyTools.Utilities
{
    internal sealed class BoundedInputException : Exception
    {
        internal BoundedInputException(string message) : base(message)
        {
        }
    }

    internal static class BoundedTextReader
    {
        /// <summary>
        /// The file is opened before the limit is checked in ReadStream, so a missing file throws
        /// before a bad maxBytes would.
        /// </summary>
        internal static string ReadFile(string path, int maxBytes)
        {
            using FileStream stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            return ReadStream(stream, maxBytes);
        }

        internal static async Task<string> ReadHttpContentAsync(
            HttpContent content,
            int maxBytes,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(content);
            ValidateLimit(maxBytes);

            long? contentLength = content.Headers.ContentLength;
            // The header is only a fast rejection: with maxBytes 1,000 and a header of 2,000,
            // nothing is read. A missing or understated length is still caught by the streaming
            // check.
            if (contentLength.HasValue && contentLength.Value > maxBytes)
            {
                throw CreateTooLargeException(maxBytes);
            }

            Stream stream = await content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false);
            // The stream returned by ReadAsStreamAsync is disposed once the bounded read finishes
            // or throws.
            using (stream)
            {
                return await ReadStreamAsync(stream, maxBytes, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        private static string ReadStream(Stream stream, int maxBytes)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ValidateLimit(maxBytes);

            using MemoryStream buffer = new MemoryStream();
            CopyToLimit(stream, buffer, maxBytes);
            return Decode(buffer);
        }

        private static async Task<string> ReadStreamAsync(
            Stream stream,
            int maxBytes,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ValidateLimit(maxBytes);

            using MemoryStream buffer = new MemoryStream();
            byte[] readBuffer = new byte[81920];
            while (true)
            {
                int read = await stream.ReadAsync(readBuffer.AsMemory(), cancellationToken)
                    .ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                // A total of exactly maxBytes is accepted. With maxBytes 100,000, 81,920 buffered
                // and a read of 20,000: 81,920 > 80,000, so it throws before writing.
                if (buffer.Length > maxBytes - read)
                {
                    throw CreateTooLargeException(maxBytes);
                }

                buffer.Write(readBuffer, 0, read);
            }

            return Decode(buffer);
        }

        /// <summary>
        /// This is the synchronous twin of the ReadStreamAsync loop, with the same check before
        /// each write, so the destination never holds more than maxBytes.
        /// </summary>
        private static void CopyToLimit(Stream source, Stream destination, int maxBytes)
        {
            byte[] buffer = new byte[81920];
            while (true)
            {
                int read = source.Read(buffer, 0, buffer.Length);
                if (read == 0)
                {
                    break;
                }

                if (destination.Length > maxBytes - read)
                {
                    throw CreateTooLargeException(maxBytes);
                }

                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// The buffer is rewound before reading. The UTF8Encoding with throwOnInvalidBytes true
        /// makes invalid bytes raise DecoderFallbackException. BOM detection skips a UTF-8 BOM or
        /// switches to UTF-16/32. leaveOpen leaves the MemoryStream to its caller's using.
        /// </summary>
        private static string Decode(MemoryStream buffer)
        {
            buffer.Position = 0;
            using StreamReader reader = new StreamReader(
                buffer,
                new UTF8Encoding(false, true),
                true,
                4096,
                true);
            return reader.ReadToEnd();
        }

        private static void ValidateLimit(int maxBytes)
        {
            // Zero or negative limits are rejected, since no input could ever fit.
            if (maxBytes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maxBytes));
            }
        }

        private static BoundedInputException CreateTooLargeException(int maxBytes)
        {
            // N0 adds group separators in the current culture, for example 1048576 becomes
            // "1,048,576".
            return new BoundedInputException(
                $"Input exceeds the {maxBytes:N0}-byte limit.");
        }
    }
}
