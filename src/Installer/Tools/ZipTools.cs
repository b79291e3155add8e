/*
 * Opens ZIP archives that may sit at the end of a larger file, such as data appended to an
 * executable, and extracts them with progress reporting. FindEmbeddedZipData scans the file's last
 * 128 KiB backwards for the end-of-central-directory record. From that record's fields it works
 * out where the archive starts, and checks that a local file header lies there. OpenZipFile then
 * limits the stream to that range before handing it to ZipArchive. The loading and extraction
 * methods all go through OpenZipFile.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RangerInstaller.Installer.Tools
{
    public class ZipTools
    {
        /// <summary>
        /// Size of the end-of-central-directory record without its trailing comment; a file shorter
        /// than this cannot hold one.
        /// </summary>
        private static readonly int MinEocdTrailerSize = 22;

        /// <summary>
        /// Signature that opens the end-of-central-directory record.
        /// </summary>
        private static readonly byte[] EocdSignature = { (byte)'P', (byte)'K', 5, 6 };

        /// <summary>
        /// Signature of a local file header, expected at the first byte of the archive's data.
        /// </summary>
        private static readonly byte[] LfhSignature = { (byte)'P', (byte)'K', 3, 4 };

        public static long GetTotalExtractedSize(string zipPath)
        {
            using (var archive = OpenZipFile(zipPath))
            {
                return GetTotalExtractedSize(archive);
            }
        }

        /// <summary>
        /// Returns an archive that owns the stream, so disposing the archive closes the file. On
        /// every failure path the stream is disposed before the exception propagates. A file
        /// without a valid embedded ZIP raises InvalidDataException.
        /// </summary>
        public static ZipArchive OpenZipFile(string zipPath)
        {
            Stream stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read);
            FileRange range;
            try
            {
                range = FindEmbeddedZipData(stream);
            }
            catch (Exception)
            {
                stream.Dispose();
                throw;
            }
            if (range == null)
            {
                stream.Dispose();
                throw new InvalidDataException("Not a valid ZIP file.");
            }

            // The search leaves the stream position elsewhere, so it is moved back to the archive
            // start.
            stream.Seek(range.Start, SeekOrigin.Begin);
            if (range.Start != 0 || range.Length != stream.Length)
            {
                // contains garbage - restrict stream range to just the ZIP file
                try
                {
                    stream = new SubStream(stream, range.Start, range.Length);
                }
                catch (Exception)
                {
                    // catch and dispose if constructor throws
                    // because archive does not take ownership of stream in that case
                    stream.Dispose();
                    throw;
                }
            }
            
            try
            {
                return new ZipArchive(stream, ZipArchiveMode.Read);
            }
            catch (Exception)
            {
                // catch and dispose if constructor throws
                // because archive does not take ownership of stream in that case
                stream.Dispose();
                throw;
            }
        }

        public static T LoadJsonFileFromZip<T>(string zipPath, string filePathInZip)
        {
            using (var archive = OpenZipFile(zipPath))
            {
                var zippedProductInfoFile = archive.GetEntry(filePathInZip);
                if (zippedProductInfoFile == null)
                {
                    // A missing entry raises FileNotFoundException rather than returning a default
                    // value.
                    throw new FileNotFoundException("File '" + filePathInZip + " not found in package archive.");
                }
            
                using (var productInfoJsonStream = zippedProductInfoFile.Open())
                {
                    return JsonTools.ReadFromStream<T>(productInfoJsonStream);
                }
            }
        }

        public static bool IsDirectoryEntry(ZipArchiveEntry entry)
        {
            // Directory entries are recognised only by a trailing forward slash in the entry name.
            return entry.FullName.EndsWith("/");
        }

        public static void ExtractToDirectoryWithProgress(string zipPath, string destDir, Action<long, long> progressListener)
        {
            using (var archive = OpenZipFile(zipPath))
            {
                // Sum of the uncompressed entry lengths, used as the denominator in every progress
                // call.
                long totalSize = GetTotalExtractedSize(archive);
                long totalDone = 0;
                foreach (ZipArchiveEntry file in archive.Entries)
                {
                    string extractedFileFullPath = Path.Combine(destDir, file.FullName);
                    // An entry whose name resolves outside destDir, for example through "../",
                    // aborts the whole extraction with InvalidDataException; entries already
                    // written stay on disk.
                    if (!IsInsideDirectory(extractedFileFullPath, destDir))
                    {
                        throw new InvalidDataException("Entry '" + file.FullName + "' is outside the target directory.");
                    }
                    if (IsDirectoryEntry(file))
                    {
                        Directory.CreateDirectory(extractedFileFullPath);
                    }
                    else
                    {
                        ExtractToDirectoryWithProgress(file, extractedFileFullPath, totalSize, progressListener, ref totalDone);
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and end in exactly one separator, so the prefix test
        /// matches whole folder names. For example, base C:\app becomes C:\app\, and C:\app2\f
        /// becomes C:\app2\f\, which does not start with it. Trimming first lets destDir itself
        /// count as inside. The comparison ignores case, and an empty base means the current
        /// directory.
        /// </summary>
        private static bool IsInsideDirectory(string path, string baseDir)
        {
            string separator = Path.DirectorySeparatorChar.ToString();
            string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!fullBase.EndsWith(separator))
            {
                fullBase += separator;
            }
            string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + separator;
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private static long GetTotalExtractedSize(ZipArchive archive)
        {
            long totalSize = 0;
            foreach (var entry in archive.Entries)
            {
                totalSize += entry.Length;
            }
            return totalSize;
        }

        private static void ExtractToDirectoryWithProgress(ZipArchiveEntry entry, string destPath, long totalSize,
            Action<long, long> progressCallback, ref long totalDone)
        {
            // Parent folders are created here because an archive need not contain entries for
            // them.
            string directoryPath = Path.GetDirectoryName(destPath);
            if (directoryPath != null && !Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // ReSharper disable once AssignNullToNotNullAttribute
            using (Stream entryStream = entry.Open())
            {
                using (FileStream destStream = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    // Copies in 1 MiB chunks, adding each chunk to the running total shared across
                    // entries and reporting after every chunk.
                    byte[] buffer = new byte[1048576];
                    int bytesRead;
                    while ((bytesRead = entryStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        destStream.Write(buffer, 0, bytesRead);
                        totalDone += bytesRead;
                        progressCallback(totalDone, totalSize);
                    }
                }
            }
            // One extra report per entry, so empty files still produce a callback.
            progressCallback(totalDone, totalSize);
        }

        /// <summary>
        /// True when the same search OpenZipFile uses finds an embedded archive; the stream is
        /// closed afterwards.
        /// </summary>
        public static bool FileEndsWithZipData(string filePath)
        {
            using (Stream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                return FindEmbeddedZipData(stream) != null;
            }
        }

        /// <summary>
        /// Moves the stream position. Throws IOException, rather than returning false, when fewer
        /// than four bytes can be read.
        /// </summary>
        private static bool IsStartOfZipData(Stream stream, long dataStartPos)
        {
            stream.Seek(dataStartPos, SeekOrigin.Begin);
            var lfhBuf = new byte[LfhSignature.Length];
            if (stream.Read(lfhBuf, 0, LfhSignature.Length) != LfhSignature.Length)
            {
                throw new IOException("Error reading data from file");
            }
            return !(lfhBuf[0] != LfhSignature[0] || lfhBuf[1] != LfhSignature[1] || lfhBuf[2] != LfhSignature[2] || lfhBuf[3] != LfhSignature[3]);
        }

        private class FileRange
        {
            public long Start;
            public long Length;
        }

        /// <summary>
        /// Returns null for files that are too short or have no trailer that passes the checks. The
        /// archive comment is at most 65535 bytes, so a 128 KiB window is enough to reach the
        /// record of a ZIP that ends the file.
        /// </summary>
        private static FileRange FindEmbeddedZipData(Stream stream)
        {
            long length = stream.Length;
            if (length < MinEocdTrailerSize)
            {
                return null;
            }

            // cd_end_record : 22 + n chars
            const int MaxTrailerSearchSize = 131072;
            long bufSize = Math.Min(length, MaxTrailerSearchSize);
            var buf = new byte[bufSize];
            stream.Seek(-bufSize, SeekOrigin.End);
            if (stream.Read(buf, 0, buf.Length) != buf.Length)
            {
                throw new IOException("Error reading data from file");
            }

            // Scanning starts 22 bytes before the buffer end so every field read stays inside the
            // buffer. It runs backwards, so the last matching record is tried first, and a
            // candidate that fails the checks is skipped rather than ending the search.
            for (int pos = (buf.Length - MinEocdTrailerSize); pos >= 0; pos--)
            {
                // is end of central directory ?
                if (buf[pos] == EocdSignature[0] && buf[pos + 1] == EocdSignature[1] && buf[pos + 2] == EocdSignature[2] && buf[pos + 3] == EocdSignature[3])
                {
                    // Converts the buffer index to a file offset, since the buffer holds the
                    // file's last buf.Length bytes.
                    long eocdOffset = length - buf.Length + pos;

                    // Value of this field is the size of the central directory.
                    uint cdSize = BitConverter.ToUInt32(buf, pos + 12);

                    // Offset of start of central directory, relative to start of archive.
                    uint cdStart = BitConverter.ToUInt32(buf, pos + 16);

                    // Length of the archive comment following the trailer.
                    uint commentLength = BitConverter.ToUInt16(buf, pos + 20);

                    // The archive ends after the fixed-size record and its comment.
                    long archiveEndOffset = eocdOffset + MinEocdTrailerSize + commentLength;

                    // can only read at valid positions
                    long archiveStartOffset = eocdOffset - cdSize - cdStart;
                    // The central directory ends where the record begins, so in the file it starts
                    // at eocdOffset - cdSize, and cdStart is that same point measured from the
                    // archive start. Example: a 1000-byte stub plus a 500-byte ZIP whose 100-byte
                    // directory sits at archive offset 378 puts the record at 1478. That gives a
                    // start of 1478 - 100 - 378 = 1000 and an end of 1478 + 22 = 1500. Because the
                    // arithmetic is done in long, bad candidates can go negative and are rejected
                    // here.
                    if (archiveStartOffset < 0 || archiveStartOffset > length || archiveEndOffset > length || !IsStartOfZipData(stream, archiveStartOffset))
                    {
                        continue;
                    }

                    return new FileRange()
                    {
                        Start = archiveStartOffset,
                        Length = archiveEndOffset - archiveStartOffset,
                    };
                }
            }

            return null;
        }
    }
}
