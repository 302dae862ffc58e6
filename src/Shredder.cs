using System.Security.Cryptography;

namespace ZipClean;

/// <summary>文件粉碎: 3 遍覆写 (随机 / 全零 / 随机) 后改名再删除; 文件夹连同里面的一切。</summary>
public static class Shredder
{
    /// <summary>返回给定的项里粉碎成功的个数; progress 报告已完成的百分比。</summary>
    public static int Shred(IEnumerable<string> paths, IProgress<int>? progress = null)
    {
        var items = paths.ToList();
        int done = 0;
        for (int i = 0; i < items.Count; i++)
        {
            string p = items[i];
            try
            {
                if (Directory.Exists(p))
                {
                    // Each file is overwritten before the tree is deleted. The first failing file
                    // aborts this item, and the rest stay.
                    foreach (var f in Directory.GetFiles(p, "*", SearchOption.AllDirectories)) ShredFile(f);
                    Directory.Delete(p, true);
                }
                else if (File.Exists(p)) ShredFile(p);
                else continue;
                // Counted only if nothing at all is left at the path.
                if (!File.Exists(p) && !Directory.Exists(p)) done++;
            }
            catch { /* 被占用/没权限的留着, 不算 */ }
            // With 3 items this reports 33, 66, then 100.
            progress?.Report((i + 1) * 100 / items.Count);
        }
        return done;
    }

    private static void ShredFile(string path)
    {
        // Clears read-only so the write-only open below succeeds.
        File.SetAttributes(path, FileAttributes.Normal);
        long len = new FileInfo(path).Length;
        // The buffer is at most 1 MiB. A 0-byte file gets an empty buffer and no writes.
        var buf = new byte[Math.Min(len, 1 << 20)];
        using (var rng = RandomNumberGenerator.Create())
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
        {
            for (int pass = 0; pass < 3; pass++)
            {
                fs.Position = 0;
                for (long left = len; left > 0;)
                {
                    int n = (int)Math.Min(buf.Length, left);
                    // Pass 1 writes zeros and passes 0 and 2 write random bytes. Only n bytes of
                    // the buffer are written.
                    if (pass == 1) Array.Clear(buf, 0, n); else rng.GetBytes(buf);
                    fs.Write(buf, 0, n);
                    left -= n;
                }
                // Each pass is flushed to disk before the next one overwrites it.
                fs.Flush(true);
            }
            // Truncated so the old size is not left behind.
            fs.SetLength(0);
        }
        // 改个随机名再删, 不在目录项里留下原名
        string tmp = Path.Combine(Path.GetDirectoryName(path) ?? ".", Guid.NewGuid().ToString("N"));
        File.Move(path, tmp);
        File.Delete(tmp);
    }
}
