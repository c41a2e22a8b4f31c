/*
 * Reads a whole file into memory at construction and reports its size. The size is 0 when the byte
 * count read differs from the length FileInfo reports, and SwUploader treats 0 as a corrupted
 * file.
 */
using System.IO;

namespace sw_uploader
{
    public class FileHandler
    {
        private uint fileSize_;
        private byte[] buffer_;

        public FileHandler(string fileName)
        {
            FileInfo fileInfo = new FileInfo(fileName);

            this.buffer_ = File.ReadAllBytes(fileName);

            if(this.buffer_.Length != fileInfo.Length)
            {
                this.fileSize_ = 0;
            }
            else
            {
                // An empty file also gives size 0, so it is rejected the same way as a mismatch.
                this.fileSize_ = (uint)fileInfo.Length;
            }
        }

        public uint GetFileSize()
        {
            return fileSize_;
        }

        public byte[] GetDataBuffer()
        {
            return this.buffer_;
        }
    }
}
