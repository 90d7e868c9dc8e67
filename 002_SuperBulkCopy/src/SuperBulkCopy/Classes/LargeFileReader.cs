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
        public double RelativePositionInFile { get; set; } // Position in the file as a percentage. Not reliable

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
                System.Text.Encoding encoding = new System.Text.UTF8Encoding(true);

                if (Offset > 0 && fs.CanSeek)
                {
                    fs.Seek(Offset, System.IO.SeekOrigin.Begin);
                }

                var b = new byte[InstantBufferSize];

                int bytesRead = fs.Read(b, 0, b.Length);
                // A multi-byte character split at either chunk edge decodes as replacement
                // characters.
                CurrentBuffer = encoding.GetString(b, 0, bytesRead);
            }

            // Uses the requested chunk size, not bytesRead, so it overshoots near the end: with
            // Offset 0, a chunk of 8192 and a 4096-byte file this gives 2.0. An empty or missing
            // file leaves FileSize 0 and gives infinity.
            RelativePositionInFile = ((Offset + InstantBufferSize) / (FileSize * 1.0));
        }
    }
}
