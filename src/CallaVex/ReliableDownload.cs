/*
 * Downloads one HTTPS file of a known size, resuming from a destination.part file and promoting it
 * to the destination only when the byte count matches exactly. Fetch rejects the call unless the
 * URI is HTTPS on the given host and default port and 0 < size <= maximum. It returns at once if
 * the destination already has that size, and makes up to four attempts, waiting 1, 2 and 3 seconds
 * after the first three failures. CopyVerified checks the status and headers against the expected
 * range and streams the body to the part file, and Commit moves or replaces the destination. Any
 * InvalidDataException deletes the part file and ends without retry.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Threading;

namespace CallaVex {
internal static class ReliableDownload {
    internal static bool ValidRange(string value, long start, long size) {
        // With start 100 and size 1000, a matching Content-Range is "bytes 100-999/1000".
        return String.Equals(value, "bytes " + start.ToString(CultureInfo.InvariantCulture) +
            "-" + (size - 1).ToString(CultureInfo.InvariantCulture) + "/" +
            size.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
    }

    public static void Fetch(Uri uri, string destination, long size, string host, long maximum,
            Action<long> progress) {
        if (uri == null || uri.Scheme != Uri.UriSchemeHttps ||
            !uri.Host.Equals(host, StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort || size <= 0 || size > maximum) {
            throw new InvalidDataException("Endereco ou tamanho de download invalido.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
        // Only the length is compared here. An existing file of the expected size is accepted and
        // reported as complete.
        if (File.Exists(destination) && new FileInfo(destination).Length == size) {
            progress(size);
            return;
        }
        string part = destination + ".part";
        for (int attempt = 0; attempt < 4; attempt++) {
            try {
                long offset = File.Exists(part) ? new FileInfo(part).Length : 0L;
                // A part file of exactly the full size is promoted without a request. A longer one
                // is discarded, and the download restarts from zero.
                if (offset >= size) {
                    if (offset == size) {
                        Commit(part, destination);
                        progress(size);
                        break;
                    }
                    File.Delete(part);
                    offset = 0;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                // Redirects are refused, and the ResponseUri checks below turn any change of
                // address into an InvalidDataException.
                request.AllowAutoRedirect = false;
                request.Timeout = 30000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "JALVALOR Updater";
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                if (offset > 0) request.AddRange(offset);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    if (response.ResponseUri != uri) {
                        throw new InvalidDataException("Redirecionamento de download nao autorizado.");
                    }
                    // A 200 answer to a Range request carries the whole file. The part file is
                    // dropped, and a fresh request without Range is made, since appending that
                    // body would corrupt it.
                    if (offset > 0 && response.StatusCode == HttpStatusCode.OK) {
                        File.Delete(part); // Server ignored Range; never promote its whole body.
                        offset = 0;
                        request = (HttpWebRequest)WebRequest.Create(uri);
                        request.AllowAutoRedirect = false;
                        request.Timeout = 30000;
                        request.ReadWriteTimeout = 30000;
                        request.UserAgent = "JALVALOR Updater";
                        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                        using (HttpWebResponse fresh = (HttpWebResponse)request.GetResponse()) {
                            if (fresh.ResponseUri != uri) {
                                throw new InvalidDataException("Redirecionamento de download nao autorizado.");
                            }
                            CopyVerified(fresh, part, size, offset, uri, progress);
                            Commit(part, destination);
                            break;
                        }
                    }
                    CopyVerified(response, part, size, offset, uri, progress);
                    Commit(part, destination);
                    break;
                }
            } catch (InvalidDataException) {
                if (File.Exists(part)) File.Delete(part);
                throw;
            } catch (WebException) {
                // Network and I/O failures are retried until the fourth attempt. The part file is
                // kept, so the next attempt resumes from its length.
                if (attempt == 3) throw;
            } catch (IOException) {
                if (attempt == 3) throw;
            }
            Thread.Sleep(1000 * (attempt + 1));
        }
    }

    private static void CopyVerified(HttpWebResponse response, string part, long size,
            long offset, Uri uri, Action<long> progress) {
        // The status must be 206 when resuming and 200 otherwise. A declared Content-Length must
        // equal the remaining bytes, and a resumed answer must carry the exact Content-Range.
        if (response.StatusCode != (offset > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK) ||
            (response.ContentLength >= 0 && response.ContentLength != size - offset) ||
            (offset > 0 && !ValidRange(response.Headers[HttpResponseHeader.ContentRange], offset, size))) {
            throw new InvalidDataException("O servidor retornou um intervalo ou tamanho diferente do catalogo.");
        }
        using (Stream input = response.GetResponseStream())
        using (FileStream output = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None)) {
            byte[] buffer = new byte[65536];
            int read;
            long total = offset, mark = -1;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                total += read;
                // Data past the published size raises InvalidDataException, so Fetch deletes the
                // part file and does not retry.
                if (total > size) {
                    throw new InvalidDataException("Download excedeu o tamanho publicado.");
                }
                output.Write(buffer, 0, read);
                // Progress is reported only when the whole-number percentage changes. Large chunks
                // can skip percentages, and reports can stop short of 100 when the stream ends
                // early.
                if (total * 100 / size != mark) {
                    mark = total * 100 / size;
                    progress(total);
                }
            }
            // Flush(true) forces the bytes to disk. A short body then raises IOException, which
            // Fetch retries by resuming from the flushed length.
            output.Flush(true);
            if (total != size) {
                throw new IOException("Conexao interrompida. O download sera retomado.");
            }
        }
    }

    private static void Commit(string part, string destination) {
        // File.Replace swaps the new file in over an existing destination. Otherwise the part file
        // is simply renamed.
        if (File.Exists(destination)) File.Replace(part, destination, null);
        else File.Move(part, destination);
    }
}
}
