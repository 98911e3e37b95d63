/*
 * Hashes kind and name with MD5 into a Guid, so equal inputs always give the same Id.
 */
using System.Security.Cryptography;
using System.Text;

namespace SteelHelper.Quantity;

/// <summary>同名の組込み材料で同じIdを保つための決定的Idを作る。</summary>
public static class StableId
{
    public static Guid From(string kind, string name)
        => new(MD5.HashData(Encoding.UTF8.GetBytes($"SteelHelper/{kind}/{name}")));
}
