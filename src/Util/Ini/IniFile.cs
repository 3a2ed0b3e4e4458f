/*
 * Holds INI data in memory as a map from section name to key-value dictionaries, both matched
 * without regard to case. The IniFile indexer creates a section on first access and returns an
 * IniSection that wraps the live dictionary, so writes through it change the stored data directly.
 * Load parses lines into this structure, Save writes it back, and IniValue converts stored strings
 * to bool or int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ZenteTia.Util.Ini
{
    /// <summary>
    /// 설정 파일(INI)의 값 하나. 저장된 적 없는 키는 ToString()이 null이다.
    /// </summary>
    public struct IniValue
    {
        private readonly string _value;

        public IniValue(string value)
        {
            _value = value;
        }

        public static implicit operator IniValue(string value) => new IniValue(value);
        public static implicit operator IniValue(bool value) => new IniValue(value ? "true" : "false");
        public static implicit operator IniValue(int value) => new IniValue(value.ToString());

        public bool ToBool(bool valueIfInvalid = false)
        {
            // Accepts true or false in any letter case, then any integer, where non-zero means
            // true. Example: "1" gives true, "0" gives false, and "yes" falls back to
            // valueIfInvalid.
            if (bool.TryParse(_value?.Trim(), out bool b)) return b;
            if (int.TryParse(_value?.Trim(), out int i)) return i != 0;
            return valueIfInvalid;
        }

        public int ToInt(int valueIfInvalid = 0)
        {
            return int.TryParse(_value?.Trim(), out int i) ? i : valueIfInvalid;
        }

        public override string ToString() => _value;
    }

    /// <summary>
    /// [Section] 아래 Key=Value 줄로 된 INI 파일. CONFIG["Section"]["Key"]로 읽고 쓴다.
    /// </summary>
    public class IniFile
    {
        private readonly Dictionary<string, Dictionary<string, IniValue>> _sections =
            new Dictionary<string, Dictionary<string, IniValue>>(StringComparer.OrdinalIgnoreCase);

        public IniSection this[string section]
        {
            get
            {
                // Reading an absent section adds an empty one. Save skips empty sections, so
                // lookups alone do not change the written file.
                if (!_sections.TryGetValue(section, out var keys))
                {
                    keys = new Dictionary<string, IniValue>(StringComparer.OrdinalIgnoreCase);
                    _sections[section] = keys;
                }
                return new IniSection(keys);
            }
        }

        /// <summary>append가 false면 읽기 전에 지금 값을 모두 비운다.</summary>
        public void Load(string path, bool append)
        {
            if (!append)
            {
                _sections.Clear();
            }
            if (!File.Exists(path))
            {
                return;
            }

            // Keys that come before any header go into the unnamed section, which Save writes
            // without a header.
            IniSection current = this[""];
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                string line = raw.Trim();
                // Lines starting with ; or # are skipped. Text after a value on the same line is
                // kept as part of the value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                // A header switches the target section and creates it if needed. With append, keys
                // merge into existing sections, and a later duplicate key overwrites an earlier
                // one.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = this[line.Substring(1, line.Length - 2).Trim()];
                    continue;
                }
                int eq = line.IndexOf('=');
                // eq > 0 drops lines with no = and lines that start with =. Only the first =
                // splits, so a=b=c stores key a with value b=c.
                if (eq > 0)
                {
                    current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public void Save(string path)
        {
            // FileMode.Create replaces any existing file.
            Save(path, FileMode.Create);
        }

        public void Save(string path, FileMode mode)
        {
            using (var stream = new FileStream(path, mode, FileAccess.Write))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                foreach (var section in _sections)
                {
                    if (section.Value.Count == 0)
                    {
                        continue;
                    }
                    if (section.Key.Length > 0)
                    {
                        writer.WriteLine("[" + section.Key + "]");
                    }
                    foreach (var key in section.Value)
                    {
                        // Keys holding a null value (a default IniValue) are not written.
                        if (key.Value.ToString() != null)
                        {
                            writer.WriteLine(key.Key + "=" + key.Value.ToString());
                        }
                    }
                    // A blank line separates sections.
                    writer.WriteLine();
                }
            }
        }
    }

    public class IniSection
    {
        private readonly Dictionary<string, IniValue> _keys;

        internal IniSection(Dictionary<string, IniValue> keys)
        {
            _keys = keys;
        }

        public IniValue this[string key]
        {
            get { return _keys.TryGetValue(key, out var value) ? value : default(IniValue); }
            set { _keys[key] = value; }
        }
    }
}
