/*
 * Covers shared support code: the default config written, saved and read back through Global, a
 * password stored with AES256, and Ringlogger reading a binary ring log. The ring tests write the
 * file themselves in the layout Ringlogger reads, then follow it with a cursor that moves from the
 * oldest slot to the newest. Global.INIFILE and Global.CONFIG are static and shared with the other
 * test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;
using ZenteTia.Util;
using ZenteTia.Util.Ini;

namespace ZenteTia.Tests
{
    // Global.INIFILE / Global.CONFIG are shared, so these run one at a time with RestApiClientTests.
    [Collection("Global")]
    public class SupportTests
    {
        [Fact]
        public void DefaultConfig_SurvivesSaveAndLoad_MissingKeysGiveDefaults()
        {
            Global.INIFILE = Path.GetTempFileName();
            Global.CONFIG = new IniFile();
            // Defaults go into a fresh IniFile first; IsMulti then overrides one of them before
            // saving.
            Global.WriteDefaultConfig();
            Global.CONFIG["Option"]["IsMulti"] = true;
            Global.SaveConfig();
            // Values below come from the file read back, not from the in-memory object.
            Global.ReadConfig();

            Assert.Equal("OpenVPN", Global.CONFIG["Option"]["VPN"].ToString());
            Assert.Equal("랜덤", Global.CONFIG["Option"]["ProxySortMethod"].ToString());
            Assert.True(Global.CONFIG["Option"]["IsMulti"].ToBool());
            // Passing true as the fallback proves the false comes from the stored value.
            Assert.False(Global.CONFIG["Option"]["BootStart"].ToBool(true));
            Assert.Equal(1, Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt());
            Assert.Equal("", Global.CONFIG["Entry"]["Password"].ToString());

            // Keys never stored (SetupControl's DNS options)
            Assert.Null(Global.CONFIG["Option"]["DNS1"].ToString());
            Assert.False(Global.CONFIG["Option"]["CustomDNS"].ToBool(false));
            Assert.True(Global.CONFIG["Option"]["CustomDNS"].ToBool(true));
            Assert.Equal(0, Global.CONFIG["Entry"]["ProxyDynamicLastDownload"].ToInt());
        }

        [Fact]
        public void SavedPassword_DecryptsAfterReload()
        {
            Global.INIFILE = Path.GetTempFileName();
            // Holds Korean text, a space and '=' to check it survives the INI format after
            // encryption.
            string pw = "비밀 pass=1234";
            Global.CONFIG["Entry"]["Password"] = AES256.EncryptString(pw);
            Global.SaveConfig();
            Global.ReadConfig();

            string stored = Global.CONFIG["Entry"]["Password"].ToString();
            // The plain digits must not appear in the stored text.
            Assert.DoesNotContain("1234", stored);
            Assert.Equal(pw, AES256.DecryptString(stored));
        }

        // Ring file: uint32 magic, uint32 nextIndex, 2048 x { int64 timeNs; byte[512] text }.
        static string WriteRing(string file, uint nextIndex, Dictionary<int, (long time, string text)> lines)
        {
            // 8 header bytes plus 2048 slots of 520 bytes (8 time, 512 text); slot 1's time starts
            // at 8 + 520 = 528 and its text at 536.
            var data = new byte[8 + 2048 * 520];
            BitConverter.GetBytes(0xbadbabeu).CopyTo(data, 0);
            BitConverter.GetBytes(nextIndex).CopyTo(data, 4);
            foreach (var l in lines)
            {
                BitConverter.GetBytes(l.Value.time).CopyTo(data, 8 + l.Key * 520);
                // The array starts zeroed, so the bytes after each text stay zero.
                Encoding.UTF8.GetBytes(l.Value.text).CopyTo(data, 16 + l.Key * 520);
            }
            File.WriteAllBytes(file, data);
            return file;
        }

        [Fact]
        public void Ringlogger_CursorAllReadsFromOldestWithWrap_ThenOnlyNewLines()
        {
            var lines = new Dictionary<int, (long, string)>
            {
                // With nextIndex 2 the oldest slot is 2; reading runs 2..2047 and wraps to 0 and
                // 1. Slots never written are not returned, leaving a, b, c, Startup complete.
                [2046] = (100, "a"), [2047] = (200, "b"), [0] = (300, "c"), [1] = (400, "Startup complete")
            };
            string file = WriteRing(Path.GetTempFileName(), 2, lines);
            var log = new Ringlogger(file, "GUI");
            var since = new Ringlogger.UnixTimestamp(0);

            uint cursor = Ringlogger.CursorAll;
            Assert.Equal(new[] { "a", "b", "c", "Startup complete" }, log.FollowOverTimeFromCursor(ref cursor, since));
            // After a full read the cursor equals the file's nextIndex.
            Assert.Equal(2u, cursor);
            Assert.Empty(log.FollowOverTimeFromCursor(ref cursor, since));

            lines[2] = (500, "Shutting down");
            WriteRing(file, 3, lines);
            // Slot 2 is written and nextIndex moves to 3, so a cursor at 2 yields only that one
            // line and moves to 3.
            Assert.Equal(new[] { "Shutting down" }, log.FollowOverTimeFromCursor(ref cursor, since));
            Assert.Equal(3u, cursor);
        }

        [Fact]
        public void Ringlogger_SkipsLinesBeforeSince_AndMissingFile()
        {
            string file = WriteRing(Path.GetTempFileName(), 2, new Dictionary<int, (long, string)>
            {
                [0] = (1_000_000_000L, "old"), [1] = (3_000_000_000L, "new")
            });
            uint cursor = Ringlogger.CursorAll;
            // The since value lies between the two line times, so "old" (1,000,000,000) is skipped
            // and "new" (3,000,000,000) is kept.
            var lines = new Ringlogger(file, "GUI").FollowOverTimeFromCursor(ref cursor, new Ringlogger.UnixTimestamp(2_000_000_000L));
            Assert.Equal(new[] { "new" }, lines);

            cursor = Ringlogger.CursorAll;
            // A missing file yields nothing and leaves the cursor at CursorAll.
            Assert.Empty(new Ringlogger(file + ".none", "GUI").FollowOverTimeFromCursor(ref cursor, new Ringlogger.UnixTimestamp(0)));
            Assert.Equal(Ringlogger.CursorAll, cursor);
        }
    }
}
