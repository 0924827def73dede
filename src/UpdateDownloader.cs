/*
 * Downloads one update archive into a fixed directory, naming its .part, .zip and .lock files
 * after a SHA-256 of the package URL, size and expected hash, so each distinct package gets its
 * own files. DownloadAsync validates the package, checks the directory chain and the candidate
 * paths for links, and takes an exclusive lock file. It then either reuses a finished archive that
 * still hashes correctly, or resumes the partial file with ranged GETs. Requests go through
 * SendSafeGetAsync, which follows at most five redirects by hand and checks every hop, and reads
 * go through ReadAsync, which applies a timeout to each read. Short reads, timeouts and retryable
 * HTTP statuses are retried with a delay. Only a partial file of the declared size whose SHA-256
 * matches is renamed to the final archive path.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace AppSphere;

public sealed class UpdateDownloader
{
    /// <summary>
    /// 1 GiB (1,073,741,824 bytes); ValidatePackage rejects any declared size above it.
    /// </summary>
    public const long MaxPackageSize = 1024L * 1024L * 1024L;

    /// <summary>
    /// Marks the failures that the retry loop in DownloadAsync catches and retries; other
    /// exceptions, such as InvalidDataException, end the download at once. RetryAfter carries a
    /// delay from the server that replaces the computed backoff.
    /// </summary>
    private sealed class TransientDownloadException(string message, TimeSpan? retryAfter = null,
        Exception? inner = null) : IOException(message, inner)
    {
        public TimeSpan? RetryAfter { get; } = retryAfter;
    }

    private readonly string _directory;
    /// <summary>
    /// When null, CreateClient builds a handler and the client disposes it; a supplied handler is
    /// never disposed by the client.
    /// </summary>
    private readonly HttpMessageHandler? _handler;
    private readonly UpdateDownloadOptions _options;

    public UpdateDownloader(string directory, HttpMessageHandler? handler = null,
        UpdateDownloadOptions? options = null)
    {
        // Made absolute once, so the link checks and Path.Combine calls do not depend on the
        // current directory.
        _directory = Path.GetFullPath(directory);
        _handler = handler;
        _options = options ?? new UpdateDownloadOptions();
        // Accepted ranges are MaxAttempts 1 to 5, positive header and read timeouts, and
        // RetryDelay from 0 to 10 s; failing here means DownloadAsync never runs with an unusable
        // configuration.
        if (_options.MaxAttempts is < 1 or > 5 || _options.HeaderTimeout <= TimeSpan.Zero ||
            _options.ReadTimeout <= TimeSpan.Zero || _options.RetryDelay < TimeSpan.Zero ||
            _options.RetryDelay > TimeSpan.FromSeconds(10))
        {
            throw new ArgumentOutOfRangeException(nameof(options));
        }
    }

    public async Task<string> DownloadAsync(UpdatePackage package,
        IProgress<int>? progress = null, CancellationToken cancellationToken = default,
        IProgress<string>? status = null)
    {
        var uri = ValidatePackage(package);
        var size = package.Size;
        // Uppercasing keeps the key below the same whether the manifest uses upper- or lowercase
        // hex.
        var expectedHash = package.Sha256.ToUpperInvariant();
        // Changing any of URL, size or hash yields a different key, so a fragment from another
        // package is never resumed; for example, the same URL with a new hash gets a new .part
        // file.
        var identity = uri.AbsoluteUri + "\n" + size.ToString(CultureInfo.InvariantCulture) + "\n" + expectedHash;
        string key;
        using (var sha = SHA256.Create())
        {
            key = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)));
        }

        // Checked before creation so no directory is created through a linked ancestor, and again
        // afterwards to cover the components that CreateDirectory just made.
        CheckDirectoryChain(_directory);
        Directory.CreateDirectory(_directory);
        CheckDirectoryChain(_directory);
        var partial = Path.Combine(_directory, "AppSphere-" + key + ".part");
        var final = Path.Combine(_directory, "AppSphere-" + key + ".zip");
        var lockPath = Path.Combine(_directory, "AppSphere-" + key + ".lock");
        // An existing directory, symbolic link or reparse point at any of these names stops the
        // download before a file is opened.
        RejectLink(partial);
        RejectLink(final);
        RejectLink(lockPath);
        cancellationToken.ThrowIfCancellationRequested();
        // The lock file is held with FileShare.None until the method returns, so a second
        // concurrent download of the same package fails in OpenLease.
        using var _ = OpenLease(lockPath);
        using var client = CreateClient(_handler);

        // Never trust the filename alone. If left over from an interrupted or
        // substituted package, hash it before ever accepting it.
        if (File.Exists(final))
        {
            // The cheap length check runs first, so a wrongly sized file is never hashed.
            var validComplete = new FileInfo(final).Length == size &&
                await HasHashAsync(final, expectedHash, cancellationToken).ConfigureAwait(false);
            if (validComplete)
            {
                progress?.Report(100);
                status?.Report("已校验之前下载的更新包，可以安装。");
                return final;
            }
            // A stale or mismatching archive is removed so the later File.Move has a free target.
            File.Delete(final);
        }

        // A fragment longer than the declared size cannot be a prefix of the package, so it is
        // discarded and the call fails without retrying.
        if (File.Exists(partial) && new FileInfo(partial).Length > size)
        {
            File.Delete(partial);
            throw new InvalidDataException("暂存文件超过清单声明的大小，已丢弃；请重新下载。");
        }

        // Every attempt recomputes the offset from the file on disk, so bytes written by a failed
        // attempt are kept and resumed.
        for (var attempt = 1; attempt <= _options.MaxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Example: size 1000 with 400 bytes on disk gives offset 400 and a request header
                // of Range: bytes=400-.
                var offset = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
                // When the fragment already has the full size, no request is sent and it goes
                // straight to the hash check below.
                if (offset < size)
                {
                    status?.Report(offset > 0 ? $"正在从 {Percent(offset, size)}% 继续下载…" :
                        "正在连接更新服务器…");
                    progress?.Report(Percent(offset, size));
                    using var response = await GetHeadersAsync(client, uri, offset, cancellationToken)
                        .ConfigureAwait(false);
                    var statusCode = (int)response.StatusCode;
                    // Only 429, 408 and 5xx are retried; any Retry-After header supplies the
                    // delay.
                    if (statusCode == 429 || statusCode == 408 || statusCode is >= 500 and <= 599)
                    {
                        throw new TransientDownloadException($"更新服务器暂时不可用（HTTP {statusCode}）。",
                            RetryAfter(response));
                    }
                    // Any other status, such as 404 or 416, is final and is not retried.
                    if (statusCode != 200 && statusCode != 206)
                    {
                        throw new InvalidDataException($"更新服务器返回 HTTP {statusCode}；请稍后检查更新地址。");
                    }
                    if (response.Content is null)
                    {
                        throw new InvalidDataException("服务器没有返回更新包内容。");
                    }
                    // Range offsets were calculated against exact package bytes.
                    // Decompressing or re-encoding them would silently misalign
                    // the local file, so only identity encoding is acceptable.
                    if (response.Content.Headers.ContentEncoding.Any(x =>
                        !string.Equals(x, "identity", StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidDataException("服务器对更新包使用了不支持的内容编码，已停止下载。");
                    }
                    if (statusCode == 206)
                    {
                        var contentRange = response.Content.Headers.ContentRange;
                        // A 206 must cover exactly offset through size-1 of a size-byte resource;
                        // for size 1000 and offset 400 only Content-Range bytes 400-999/1000
                        // passes. A 206 at offset 0 fails as well, since no Range header was sent.
                        if (offset == 0 || contentRange == null || !contentRange.HasRange ||
                            !contentRange.HasLength ||
                            !string.Equals(contentRange.Unit, "bytes", StringComparison.OrdinalIgnoreCase) ||
                            contentRange.From != offset || contentRange.To != size - 1 ||
                            contentRange.Length != size)
                        {
                            throw new InvalidDataException("服务器的续传范围与暂存文件不一致，已停止下载并保留已有部分。");
                        }
                    }
                    else if (response.Content.Headers.ContentRange != null)
                    {
                        throw new InvalidDataException("服务器返回了矛盾的下载范围，已停止下载。");
                    }
                    else if (offset > 0)
                    {
                        // A complete 200 replaces the saved fragment; this is safe
                        // because the finished archive is hashed before adoption.
                        status?.Report("服务器不支持续传，正在安全地从头下载…");
                    }
                    // A 200 always restarts at byte zero, while a 206 continues at the offset.
                    var start = statusCode == 200 ? 0L : offset;
                    var contentLength = response.Content.Headers.ContentLength;
                    // Content-Length is optional, but when present it must equal the remaining
                    // bytes, 600 in the example above.
                    if (contentLength.HasValue && contentLength.Value != size - start)
                    {
                        throw new InvalidDataException($"服务器返回的更新包大小不符（预期 {size - start} 字节）。");
                    }
                    // OpenOrCreate keeps the existing bytes so a 206 can append to them.
                    using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var target = new FileStream(partial, FileMode.OpenOrCreate, FileAccess.Write,
                        FileShare.None, 81920, useAsync: true))
                    {
                        if (start == 0)
                        {
                            // A full 200 body replaces the whole fragment, so old bytes are
                            // truncated first.
                            target.SetLength(0);
                        }
                        else if (target.Length != start)
                        {
                            throw new InvalidDataException("下载暂存文件发生变化，请重新尝试。");
                        }
                        target.Position = start;
                        // Counts bytes of the whole package, not of this response, so it is
                        // compared with size directly.
                        var total = start;
                        var buffer = new byte[81920];
                        do
                        {
                            var count = await ReadAsync(source, buffer, cancellationToken)
                                .ConfigureAwait(false);
                            if (count == 0)
                            {
                                if (total == size)
                                {
                                    break;
                                }
                                // Bytes already written stay in the fragment and the next attempt
                                // resumes after them.
                                throw new TransientDownloadException("更新包下载提前结束，正在保留已下载部分。");
                            }
                            // On overshoot, the file is cut back to start, dropping only this
                            // response's bytes, and the call fails without retrying.
                            if (count > size - total)
                            {
                                target.SetLength(start);
                                throw new InvalidDataException("服务器发送的数据超过清单大小，已拒绝该响应。");
                            }
                            if (count == size - total)
                            {
                                // HttpContent.CreateContentReadStream is safely
                                // bounded, but a minimal fake/non-HTTP stream is
                                // not. Do one extra read at the exact boundary so
                                // an oversized stream can never keep growing.
                                if (await ReadAsync(source, new byte[1], cancellationToken)
                                    .ConfigureAwait(false) != 0)
                                {
                                    target.SetLength(start);
                                    throw new InvalidDataException("服务器发送的数据超过清单大小，已拒绝该响应。");
                                }
                            }
                            await target.WriteAsync(buffer, 0, count, cancellationToken).ConfigureAwait(false);
                            total += count;
                            // Percent caps at 99, so 100 is reported only after the hash passes.
                            progress?.Report(Percent(total, size));
                            status?.Report($"正在下载… {Percent(total, size)}%");
                        } while (total != size);
                        // Flushed before the stream closes and HasHashAsync reopens the file.
                        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                status?.Report("下载完成，正在校验 SHA-256…");
                // Runs both after a transfer and for a fragment that was already complete.
                if (!await HasHashAsync(partial, expectedHash, cancellationToken).ConfigureAwait(false))
                {
                    // Deleted so the next call starts from zero rather than resuming bad bytes.
                    File.Delete(partial);
                    throw new InvalidDataException("更新包 SHA-256 校验失败，已丢弃无效文件；不会安装，请重新下载或联系网站维护者。");
                }
                // A cancelled call returns before the file is renamed.
                cancellationToken.ThrowIfCancellationRequested();
                // The move never overwrites an existing final file.
                File.Move(partial, final);
                progress?.Report(100);
                status?.Report("完整性校验通过。点击“安装并重启”才会更新。");
                return final;
            }
            catch (Exception ex) when (ex is TransientDownloadException or HttpRequestException)
            {
                // Caller cancellation during a failed attempt ends the call instead of scheduling
                // another attempt.
                cancellationToken.ThrowIfCancellationRequested();
                if (attempt == _options.MaxAttempts)
                {
                    throw new IOException("多次下载仍未完成，已保留可续传部分。请稍后点击“继续下载”；当前程序没有退出或更新。", ex);
                }
                // Uses Retry-After when present, already clamped to 0 to 10 s; otherwise
                // RetryDelay doubled per attempt and capped at 10 s. With RetryDelay 1 s this
                // gives 1 s, 2 s, 4 s and 8 s.
                var delay = ex is TransientDownloadException transient && transient.RetryAfter.HasValue ?
                    transient.RetryAfter.Value :
                    TimeSpan.FromMilliseconds(Math.Min(10_000,
                        _options.RetryDelay.TotalMilliseconds * Math.Pow(2, attempt - 1)));
                status?.Report($"连接中断或服务器繁忙，{Math.Ceiling(delay.TotalSeconds)} 秒后重试（{attempt + 1}/{_options.MaxAttempts}）…");
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            }
        }
        throw new InvalidOperationException("下载未完成。");
    }

    private async Task<HttpResponseMessage> GetHeadersAsync(HttpClient client, Uri uri,
        long offset, CancellationToken token)
    {
        // One deadline covers the whole SendSafeGetAsync call, including every redirect hop, until
        // the response headers arrive.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(_options.HeaderTimeout);
        try
        {
            return await SendSafeGetAsync(client, uri, offset, deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new TransientDownloadException("连接更新服务器超时。");
        }
    }

    /// <summary>
    /// Each read gets its own ReadTimeout, so a slow but steady transfer never times out, while a
    /// stalled one fails within ReadTimeout.
    /// </summary>
    private async Task<int> ReadAsync(Stream source, byte[] buffer, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(_options.ReadTimeout);
        using var registration = deadline.Token.Register(() =>
        {
            // Some transports may ignore the token after an underlying platform
            // handle appears stalled. Closing the stream makes its pending read
            // fail instead of permanently occupying the async lease.
            try { source.Dispose(); } catch { }
        });
        try
        {
            return await source.ReadAsync(buffer.AsMemory(), deadline.Token)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or ObjectDisposedException)
        {
            // Caller cancellation surfaces as OperationCanceledException; otherwise the message
            // tells a timeout from a dropped connection.
            token.ThrowIfCancellationRequested();
            throw new TransientDownloadException(deadline.IsCancellationRequested ?
                "读取更新包超时。" : "更新包连接提前中断。", inner: ex);
        }
    }

    /// <summary>
    /// Sets an infinite client timeout because the per-phase tokens in GetHeadersAsync and
    /// ReadAsync provide the deadlines. A supplied HttpClientHandler has automatic redirects
    /// switched off in place; other handler types are used as given.
    /// </summary>
    internal static HttpClient CreateClient(HttpMessageHandler? handler = null)
    {
        // Ranges must apply to the exact bytes whose SHA-256 is verified.
        // Tooling may add Accept-Encoding after this client is created, so the
        // downloader also refuses any encoded content.
        // A handler that has sent a request refuses every property change, so one that
        // already has redirects off is left untouched.
        if (handler is HttpClientHandler { AllowAutoRedirect: true } clientHandler)
        {
            clientHandler.AllowAutoRedirect = false;
        }
        var ownsHandler = handler is null;
        handler ??= new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false
        };
        var result = new HttpClient(handler, disposeHandler: ownsHandler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Uses the first three version components, or 0.0.0 when the assembly has no version.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        result.DefaultRequestHeaders.UserAgent.ParseAdd("AppSphere/" + version + " OTA");
        result.DefaultRequestHeaders.AcceptEncoding.ParseAdd("identity");
        return result;
    }

    internal static async Task<HttpResponseMessage> SendSafeGetAsync(HttpClient client,
        Uri original, long offset, CancellationToken token)
    {
        // Sends up to six requests, the original plus five redirects, repeating the Range header
        // on each hop. A non-redirect response is returned undisposed, and the caller must dispose
        // it.
        var current = original;
        // Manual bounded redirects: download-endpoint compatibility, but never
        // silent downgrade to insecure HTTP.
        for (var redirects = 0; redirects <= 5; redirects++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, current);
            if (offset > 0)
            {
                request.Headers.Range = new RangeHeaderValue(offset, null);
            }
            HttpResponseMessage response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            try
            {
                // If a handler followed a redirect by itself, the request URI differs from current
                // and is checked against the same rules.
                var finalUri = response.RequestMessage?.RequestUri;
                if (finalUri != null)
                {
                    ValidateRedirect(original, current, finalUri);
                }
                var code = (int)response.StatusCode;
                if (code is not (301 or 302 or 303 or 307 or 308))
                {
                    return response;
                }
                if (redirects == 5 || response.Headers.Location is null)
                {
                    throw new InvalidDataException("更新地址重定向过多或缺少有效地址。");
                }
                // A relative Location is resolved against the URI that produced it.
                var next = new Uri(current, response.Headers.Location);
                ValidateRedirect(original, current, next);
                current = next;
            }
            catch
            {
                response.Dispose();
                throw;
            }
            // Each redirect response is disposed before the next hop is sent.
            response.Dispose();
        }
        throw new InvalidDataException("更新地址重定向无效。");
    }

    internal static Uri ValidateUri(string? value, string label)
    {
        // Requires an absolute URI with no user info and no fragment; after that only HTTPS, or
        // HTTP to a loopback host, passes.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException(label + "地址无效。");
        }
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp))
        {
            throw new InvalidDataException(label + "必须使用 HTTPS（仅本机回环测试允许 HTTP）。");
        }
        return uri;
    }

    internal static Uri ValidatePackage(UpdatePackage package)
    {
        var uri = ValidateUri(package.Url, "更新包");
        // Size must be 1 to MaxPackageSize and the hash exactly 64 hex digits. A null hash is
        // rejected here, before DownloadAsync calls ToUpperInvariant on it.
        if (package.Size <= 0 || package.Size > MaxPackageSize || package.Sha256 is null ||
            package.Sha256.Length != 64 || package.Sha256.Any(c => !Uri.IsHexDigit(c)))
        {
            throw new InvalidDataException("更新包大小或 SHA-256 信息无效；单个更新包不能超过 1 GiB。");
        }
        return uri;
    }

    private static void ValidateRedirect(Uri original, Uri previous, Uri next)
    {
        ValidateUri(next.AbsoluteUri, "更新重定向");
        // HTTP is allowed for the next hop only when the previous hop was not HTTPS, the original
        // URI was loopback HTTP, and the next host is loopback; a chain starting on HTTPS never
        // steps down to HTTP.
        if (next.Scheme == Uri.UriSchemeHttp && (previous.Scheme == Uri.UriSchemeHttps ||
            original.Scheme != Uri.UriSchemeHttp || !original.IsLoopback || !next.IsLoopback))
        {
            throw new InvalidDataException("更新地址试图降级到不安全的 HTTP，已停止下载。");
        }
    }

    /// <summary>
    /// Hashes the file in 80 KiB blocks and compares the hex result with the expected hash,
    /// ignoring case.
    /// </summary>
    private static async Task<bool> HasHashAsync(string path, string expected, CancellationToken token)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            81920, useAsync: true);
        using var sha = SHA256.Create();
        var buffer = new byte[81920];
        int count;
        while ((count = await stream.ReadAsync(buffer.AsMemory(), token).ConfigureAwait(false)) > 0)
        {
            sha.TransformBlock(buffer, 0, count, null, 0);
        }
        sha.TransformFinalBlock([], 0, 0);
        return string.Equals(Hex(sha.Hash!), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uppercase hex with the separators removed; for example bytes AB and 01 give AB01.
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

    /// <summary>
    /// Truncates toward zero and caps at 99; 999 of 1000 bytes gives 99, and a complete file also
    /// gives 99.
    /// </summary>
    private static int Percent(long value, long size) =>
        (int)Math.Min(99, value / (double)size * 100d);

    /// <summary>
    /// A path that does not exist passes; only an existing directory or reparse point fails.
    /// </summary>
    private static void RejectLink(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            {
                throw new InvalidDataException("更新暂存文件不能是目录、符号链接或重解析点。");
            }
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    /// <summary>
    /// Walks from the directory up to the root, checking every ancestor that exists and skipping
    /// those that do not.
    /// </summary>
    private static void CheckDirectoryChain(string directory)
    {
        var current = new DirectoryInfo(directory);
        while (current != null)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("更新目录或其父目录不能是符号链接/目录联接，请使用真实本地目录。");
            }
            current = current.Parent;
        }
    }

    /// <summary>
    /// The returned stream is the lock; any IOException on opening, such as a sharing violation, is
    /// reported as a download already in progress.
    /// </summary>
    private static FileStream OpenLease(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            throw new IOException("同一个更新包正在下载，请等待已有下载结束。", ex);
        }
    }

    /// <summary>
    /// Prefers the delta form; a date form becomes the time remaining until that date, and a past
    /// date clamps to 0. Every result is kept within 0 to 10 s.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        RetryConditionHeaderValue? retryAfter = response.Headers.RetryAfter;
        TimeSpan? value = retryAfter?.Delta;
        value ??= retryAfter?.Date - DateTimeOffset.UtcNow;
        if (value is null)
        {
            return null;
        }
        // Never allow a hostile Retry-After header to park the downloader for
        // an arbitrary period before bounded attempts are exhausted.
        return TimeSpan.FromMilliseconds(Math.Max(0, Math.Min(10_000,
            value.Value.TotalMilliseconds)));
    }
}

/// <summary>
/// Retry and timeout limits for UpdateDownloader; the defaults lie inside the ranges its
/// constructor accepts.
/// </summary>
public sealed class UpdateDownloadOptions
{
    public int MaxAttempts { get; set; } = 5;
    public TimeSpan HeaderTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(1);
}
