using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Controls;

namespace ZenteTia.ValidationRules
{
    // IP주소값을 가졌는지 체크하는 룰
    public class IPValidationRule : ValidationRule
    {
        public bool IsValidIPAddress(string addr)
        {
            if (string.IsNullOrWhiteSpace(addr)) return false;

            // dots 이 갯수가 0.0.0.0 총 3개여야 한다.
            if (addr.Count(c => c == '.') != 3) return false;

            // "::ffff:1.2.3.4"처럼 점이 3개인 IPv6 주소는 받지 않는다
            IPAddress address;
            return IPAddress.TryParse(addr, out address) && address.AddressFamily == AddressFamily.InterNetwork;
        }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // 주어진 IP주소가 IPv4 주소값인지 검사한다.
            return IsValidIPAddress(value as string ?? "") ?
                ValidationResult.ValidResult : new ValidationResult(false, "아이피로 입력");
        }
    }

}
