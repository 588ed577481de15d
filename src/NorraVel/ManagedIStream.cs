/*
 * Forwards Read, Seek and Stat of COM's IStream to the wrapped Stream and throws
 * NotSupportedException from every other member, so the stream can only be read. Counts and
 * positions go back through caller-supplied pointers, each written only when non-null. The wrapper
 * never disposes the stream, so its owner must keep it open while it is read.
 */
namespace NorraVel
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// A COM IStream over a managed Stream, through which the symbol reader takes a PDB delta.
    /// </summary>
    public class ManagedIStream : IStream
    {
        private readonly Stream stream;

        public ManagedIStream(Stream stream)
        {
            this.stream = stream;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // Stream.Read may return fewer than cb bytes, and 0 at the end. That count, not cb, is
            // what the caller gets.
            int read = stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
                Marshal.WriteInt32(pcbRead, read);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // Any origin other than the three IStream values throws ArgumentOutOfRangeException.
            SeekOrigin origin = dwOrigin == MyNativeMethods.STREAM_SEEK_SET ? SeekOrigin.Begin
                : dwOrigin == MyNativeMethods.STREAM_SEEK_CUR ? SeekOrigin.Current
                : dwOrigin == MyNativeMethods.STREAM_SEEK_END ? SeekOrigin.End
                : throw new ArgumentOutOfRangeException(nameof(dwOrigin));
            long position = stream.Seek(dlibMove, origin);
            if (plibNewPosition != IntPtr.Zero)
                Marshal.WriteInt64(plibNewPosition, position);
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            // grfStatFlag is ignored and only the type and size are set. Stream.Length throws
            // NotSupportedException for a stream that cannot seek.
            pstatstg = new STATSTG { type = 2, cbSize = stream.Length };
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();
        public void SetSize(long libNewSize) => throw new NotSupportedException();
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
        public void Commit(int grfCommitFlags) => throw new NotSupportedException();
        public void Revert() => throw new NotSupportedException();
        public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
        public void Clone(out IStream ppstm) => throw new NotSupportedException();
    }
}
