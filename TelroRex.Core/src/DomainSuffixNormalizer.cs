/*
 * Turns raw rule lines into lowercase, ASCII (A-label) domain suffixes that start with a dot, and
 * drops blank lines, comment lines and lines the IDN mapping rejects. TryNormalizeLine handles one
 * line. NormalizeMany runs it over a sequence, keeps the distinct results in a set, counts repeats
 * and returns the results in ordinal order.
 */
using System.Globalization;

namespace TelroRex.Core;

/// <summary>
/// 将直连列表每行解析为「全小写、ASCII（A-Label）、带前导 <c>.</c>」的后缀，便于 sing-box 使用 domain_suffix 做后缀匹配。
/// <para>兼容：用户文本里常见的 <c>.example.com</c>，或远程规则里的 <c>.example.com,</c>（行尾逗号会去掉）。</para>
/// </summary>
public static class DomainSuffixNormalizer
{
    /// <summary>
    /// Every call shares this one IdnMapping to convert Unicode labels into A-labels.
    /// </summary>
    private static readonly IdnMapping Idn = new();

    /// <summary>
    /// 将一行解析为 sing-box 的 domain_suffix 形式（<c>.a.b</c>，全小写、A-Label）。
    /// 空行、纯空白或以 <c>#</c> 开头的行为注释，返回 <c>null</c>；非法或无法处理的行同样返回 <c>null</c>。
    /// </summary>
    public static string? TryNormalizeLine(string? line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return null;
        }

        // TrimEnd removes every trailing comma, so "  .example.com,, " becomes ".example.com".
        var t = line.Trim().TrimEnd(',');
        if (t.Length == 0 || t.StartsWith('#'))
        {
            return null;
        }

        // 先去掉前导点，再补一个前导点 → 确保最终形式以 '.' 开头
        var core = t.TrimStart('.');
        // A line made only of dots, such as "...", is empty once the dots are stripped, so it is
        // rejected.
        if (core.Length == 0)
        {
            return null;
        }

        try
        {
            var lower = core.ToLowerInvariant();
            // The input is lowercased before conversion, so "Example.COM" becomes "example.com"
            // and the method returns ".example.com".
            var ascii = Idn.GetAscii(lower);
            if (string.IsNullOrEmpty(ascii))
            {
                return null;
            }

            return "." + ascii;
        }
        catch (ArgumentException)
        {
            // GetAscii throws ArgumentException for a name it cannot map, and such a line is
            // treated as unusable.
            return null;
        }
    }

    /// <summary>将多行文本批量规范化、去重并排序，输出供 domain_suffix 使用。</summary>
    public static string[] NormalizeMany(IEnumerable<string> lines)
    {
        return NormalizeMany(lines, out _);
    }

    /// <summary>与 <see cref="NormalizeMany(IEnumerable{string})"/> 相同，并返回因重复而丢弃的条数。</summary>
    public static string[] NormalizeMany(IEnumerable<string> lines, out int duplicateCountDropped)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        duplicateCountDropped = 0;
        foreach (var t in lines)
        {
            var n = TryNormalizeLine(t);
            // Lines that normalize to null are neither stored nor counted. For example, ".a.com"
            // and "A.com," both become ".a.com", so the second Add fails and the count becomes 1.
            if (n is not null && !set.Add(n))
            {
                duplicateCountDropped++;
            }
        }

        // Sorting ordinally gives the same output for the same set of lines, whatever their input
        // order.
        return set.OrderBy(x => x, StringComparer.Ordinal).ToArray();
    }
}
