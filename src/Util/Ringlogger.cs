using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenteTia.Util
{
    /// <summary>
    /// WireGuard 서비스가 쓰는 링 로그 파일(WireGuardLog.bin) 읽기.
    /// 형식: uint32 magic(0xbadbabe), uint32 nextIndex, 그 뒤 2048줄 { int64 timeNs; byte[512] UTF-8, NUL 끝 }.
    /// </summary>
    public class Ringlogger
    {
        private const uint Magic = 0xbadbabe;
        private const int MaxLines = 2048;
        private const int LineBytes = 512;
        private const int EntryBytes = 8 + LineBytes;
        private const int HeaderBytes = 8;

        /// <summary>커서가 이 값이면 가장 오래된 줄부터 읽는다.</summary>
        public static uint CursorAll = uint.MaxValue;

        public class UnixTimestamp
        {
            public long Nanoseconds { get; }

            public UnixTimestamp(long nanoseconds)
            {
                Nanoseconds = nanoseconds;
            }
        }

        private readonly string _file;

        // tag는 로그에 쓸 때의 이름이라 읽기에는 쓰지 않는다.
        public Ringlogger(string file, string tag)
        {
            _file = file;
        }

        /// <summary>
        /// 커서 뒤에 쓰인 줄 가운데 since 이후의 것을 돌려주고, 커서를 다음 쓸 자리로 옮긴다.
        /// </summary>
        public List<string> FollowOverTimeFromCursor(ref uint cursor, UnixTimestamp since)
        {
            var lines = new List<string>();
            if (!File.Exists(_file))
            {
                return lines;
            }

            var data = new byte[HeaderBytes + MaxLines * EntryBytes];
            // 서비스가 쓰는 중에도 읽을 수 있게 ReadWrite 공유로 연다.
            using (var stream = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // 덜 쓰인 부분은 0으로 남아 timeNs == 0으로 걸러진다.
                int read = 0, n;
                while (read < data.Length && (n = stream.Read(data, read, data.Length - read)) > 0)
                {
                    read += n;
                }
            }

            if (BitConverter.ToUInt32(data, 0) != Magic)
            {
                return lines;
            }
            uint nextIndex = BitConverter.ToUInt32(data, 4);
            uint end = nextIndex % MaxLines;
            uint start = cursor == CursorAll ? end : cursor % MaxLines;
            // CursorAll이면 한 바퀴 전부, 아니면 커서부터 nextIndex 앞까지.
            uint count = cursor == CursorAll ? MaxLines : (end + MaxLines - start) % MaxLines;

            for (uint i = 0; i < count; i++)
            {
                int entry = HeaderBytes + (int)((start + i) % MaxLines) * EntryBytes;
                long timeNs = BitConverter.ToInt64(data, entry);
                if (timeNs == 0 || timeNs < since.Nanoseconds)
                {
                    continue;
                }
                int len = 0;
                while (len < LineBytes && data[entry + 8 + len] != 0)
                {
                    len++;
                }
                lines.Add(Encoding.UTF8.GetString(data, entry + 8, len));
            }
            cursor = nextIndex;
            return lines;
        }
    }
}
