namespace SuperBulkCopy.Classes
{
    public class LargeFileReader
    {
        public string Filename { get; set; }
        public long Offset { get; set; }
        public long InstantBufferSize { get; set; } = 8192; // 8KB
        public long BackgroundBufferSize { get; set; } = 16 * 1024 * 1024; // 16 MB
        public string CurrentBuffer { get; private set; } = "";
        public long FileSize { get; set; } // Size of the file we've opened
        public double RelativePositionInFile { get; set; } // Position in the file as a fraction of its size
        public int BytesRead { get; private set; } // Bytes the last Read took from the file
        private readonly System.Text.Decoder _decoder = new System.Text.UTF8Encoding(true).GetDecoder(); // Keeps a character split at a chunk edge for the next Read

        public LargeFileReader(string filename)
        {
            Filename = filename;
        }

        private static long GetFileSize(string fileName)
        {
            long bytecount = 0;
            var finfo = new System.IO.FileInfo(fileName);
            if (finfo.Exists)
            {
                bytecount = finfo.Length;
            }
            return bytecount;
        }

        public void Read()
        {
            // FileSize is measured once and cached, so later growth of the file goes unseen.
            if (FileSize == 0)
            {
                FileSize = GetFileSize(Filename);
            }

            using (System.IO.FileStream fs = System.IO.File.OpenRead(Filename))
            {
                if (Offset > 0 && fs.CanSeek)
                {
                    fs.Seek(Offset, System.IO.SeekOrigin.Begin);
                }

                var b = new byte[InstantBufferSize];

                BytesRead = fs.Read(b, 0, b.Length);
                // The decoder holds back the bytes of a multi-byte character cut at the chunk's
                // end and completes it on the next Read, which continues at Offset + BytesRead.
                var chars = new char[_decoder.GetCharCount(b, 0, BytesRead)];
                CurrentBuffer = new string(chars, 0, _decoder.GetChars(b, 0, BytesRead, chars, 0));
                if (Offset < 3) // A byte-order mark (three bytes, maybe over more than one Read) is not part of the first field
                {
                    CurrentBuffer = CurrentBuffer.TrimStart('\uFEFF');
                }
            }

            // An empty or missing file leaves FileSize 0 and gives NaN or infinity.
            RelativePositionInFile = ((Offset + BytesRead) / (FileSize * 1.0));
        }
    }
}
