using System.Security.Cryptography;
using System.Text;

namespace ZipClean;

/// <summary>一个右键菜单项: 挂在哪 (Host), 是动词还是处理程序, 谁的, 开没开。</summary>
public sealed class CtxItem
{
    public string Host { get; set; } = "";
    public string HostLabel { get; set; } = "";
    /// <summary>"verb" 或 "shellex"。</summary>
    public string Kind { get; set; } = "";
    public string SubName { get; set; } = "";
    /// <summary>相对 Software\Classes 的键路径。</summary>
    public string RelPath { get; set; } = "";
    public string Display { get; set; } = "";
    public string Owner { get; set; } = "";
    public string OwnerPath { get; set; } = "";
    public bool Machine { get; set; }
    public bool Enabled { get; set; }
    public bool IsOurs { get; set; }
    public bool IsSystem { get; set; }
    public string Clsid { get; set; } = "";

    /// <summary>登记所在的根: HKLM (机器级) / HKCU (用户级)。</summary>
    public string RootLabel => Machine ? "HKLM" : "HKCU";

    /// <summary>脚本用的唯一标识, 一个词: 根 + 键路径 SHA-1 的前 10 位, 同一项每次都一样。</summary>
    public string Sig
    {
        get
        {
            using var sha1 = SHA1.Create();
            var h = sha1.ComputeHash(Encoding.UTF8.GetBytes(RelPath.ToLowerInvariant()));
            return RootLabel.ToLowerInvariant() + "-" + Convert.ToHexString(h)[..10].ToLowerInvariant();
        }
    }
}
