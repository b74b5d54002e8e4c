/*
 * Tails four SteamCMD log files in the steam directory's logs folder while a SteamCMD process
 * runs, and passes each finished line, prefixed with its file name, to the caller's log callback.
 * The constructor builds one Tail per file and starts a background loop that polls every tail
 * about every 350 ms until DisposeAsync cancels it. Each Tail keeps a byte offset and the file's
 * creation time, so it skips content that existed at construction and starts again from zero when
 * the file shrinks, is replaced or disappears. On disposal the loop drains each file fully and
 * emits any unterminated last line before DisposeAsync returns.
 */
using System.Text;

namespace AlroMex.ValheimLauncher.Core;

public sealed class SteamCmdLogMonitor : IAsyncDisposable
{
    /// <summary>
    /// DisposeAsync awaits this task, so the final drain has finished before disposal completes.
    /// </summary>
    private readonly Task worker;
    /// <summary>
    /// Only the delay observes this token, so a poll that is already running always completes
    /// before the loop stops.
    /// </summary>
    private readonly CancellationTokenSource stop = new();

    public SteamCmdLogMonitor(string steamDirectory, Action<string> log)
    {
        // Each Tail reads the current file length here, before the worker starts, so lines written
        // before the monitor existed are never forwarded.
        var tails = new[] { "bootstrap_log.txt", "console_log.txt", "content_log.txt", "stderr.txt" }
            .Select(name => new Tail(Path.Combine(steamDirectory, "logs", name), log)).ToArray();
        worker = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    foreach (var file in tails)
                        file.ReadAvailable();
                    // Cancellation shows up here as OperationCanceledException; the filter below
                    // swallows it only when stop caused it.
                    await Task.Delay(350, stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            finally
            {
                // Capture anything SteamCMD wrote after the final pass.
                foreach (var file in tails)
                {
                    // A true result means the 16-chunk cap was reached and more bytes may remain,
                    // so the loop repeats until the end of the file is reached.
                    while (file.ReadAvailable())
                    {
                    }

                    // Emits text after the last newline, which normal polls keep buffered in case
                    // more bytes complete the line.
                    file.FlushLine();
                }
            }
        });
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first ends the delay, and awaiting the worker then lets the finally block
        // drain every file.
        await stop.CancelAsync().ConfigureAwait(false);
        try
        {
            await worker.ConfigureAwait(false);
        }
        finally
        {
            // Disposed only after the worker has finished, because the loop uses stop.Token until
            // then.
            stop.Dispose();
        }
    }

    private sealed class Tail
    {
        private readonly string path;
        private readonly Action<string> log;
        /// <summary>
        /// Byte offset of the next unread byte; it moves only forward unless Reset sets it back to
        /// zero.
        /// </summary>
        private long position;
        /// <summary>
        /// Null while the file is absent, so a file that reappears always counts as new.
        /// </summary>
        private DateTime? creationTime;
        /// <summary>
        /// The decoder keeps an incomplete UTF-8 sequence between reads, so a multi-byte character
        /// split across chunks or polls still decodes correctly.
        /// </summary>
        private readonly Decoder decoder = Encoding.UTF8.GetDecoder();
        private readonly byte[] bytes = new byte[8192];
        /// <summary>
        /// Sized to the most characters 8192 bytes can decode to, so GetChars never overruns this
        /// buffer.
        /// </summary>
        private readonly char[] chars = new char[Encoding.UTF8.GetMaxCharCount(8192)];
        private readonly StringBuilder line = new();

        public Tail(string path, Action<string> log)
        {
            this.path = path;
            this.log = log;

            try
            {
                var info = new FileInfo(path);
                if (info.Exists)
                {
                    position = info.Length;
                    creationTime = info.CreationTimeUtc;
                }
            }
            catch (IOException)
            {
                // The file may vanish/be locked exactly at engine start; the
                // poller notices when it appears and starts from offset zero.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public bool ReadAvailable()
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists)
                {
                    Reset();
                    creationTime = null;
                    return false;
                }

                // A replaced or truncated file is read from the start. For example, if position is
                // 5000 and SteamCMD rewrites the file to 1200 bytes, Length < position triggers
                // Reset.
                if (info.Length < position || info.CreationTimeUtc != creationTime)
                    Reset();
                creationTime = info.CreationTimeUtc;

                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                stream.Position = position;
                var readThisPoll = false;
                // At most 16 × 8192 = 131072 bytes per call, so one busy file cannot hold up
                // polling of the others.
                for (var chunk = 0; chunk < 16; chunk++)
                {
                    var read = stream.Read(bytes, 0, bytes.Length);
                    if (read == 0)
                    {
                        // A partial line is flushed only when a whole poll found no new bytes, so
                        // a line written in two pieces is not split; it comes out on the next idle
                        // poll, about 350 ms later.
                        if (!readThisPoll)
                            FlushLine();
                        return false;
                    }

                    readThisPoll = true;
                    position += read;
                    var characters = decoder.GetChars(bytes, 0, read, chars, 0);
                    for (var i = 0; i < characters; i++)
                    {
                        var character = chars[i];
                        if (character is '\n' or '\r')
                        {
                            // A CRLF pair causes two flushes; the second finds an empty buffer and
                            // returns at once.
                            FlushLine();
                        }
                        else if (chars[i] != '\uFEFF')
                        {
                            line.Append(chars[i]);
                            // Very long lines are emitted in pieces of 8192 characters rather than
                            // growing the buffer without limit.
                            if (line.Length >= 8192)
                                FlushLine();
                        }
                    }
                }

                return true;
            }
            catch (IOException)
            {
                // The file may be locked briefly; the next poll tries again.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private void Reset()
        {
            position = 0;
            decoder.Reset();
            line.Clear();
        }

        public void FlushLine()
        {
            if (line.Length == 0)
                return;
            var text = line.ToString();
            line.Clear();
            // Whitespace-only lines are discarded after the buffer has been cleared.
            if (!string.IsNullOrWhiteSpace(text))
                log($"[{Path.GetFileName(path)}] {text}");
        }
    }
}
