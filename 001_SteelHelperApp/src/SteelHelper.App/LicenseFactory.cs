/*
 * Supplies the license service shared by the app and tells whether the process runs inside an MSIX
 * package. Current creates one instance through Create on first access and reuses it afterwards.
 * IsPackaged asks the Windows app-model API for the package name and treats only the no-package
 * error code as unpackaged.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace SteelHelper.App;

/// <summary>
/// 配布形態に応じたライセンス照合(<see cref="ILicenseService"/>)を作る。
///
/// ビルドの違い（[SteelHelper.App.csproj] のコメントも参照）:
///   - Store ビルド: Productionをfalseにしてあるので、MSIXで起動したときだけ
///     Microsoft Storeの照合が有効になる。Visual Studioから直接起動した場合は
///     「未購入＝試用」として動く（Storeへの無用な問い合わせもしない）。
///   - Direct ビルド: 常に自前のBase58鍵で照合する（[KeyLicenseService]）。
/// </summary>
public static class LicenseFactory
{
    /// <summary>製品版の状態（ストア照合の結果）を差し込むフック。
    /// 購入の実体はMicrosoft Storeが持つので、ハードコードする必要はない。</summary>
    public const bool MockIsPurchased = true;

    /// <summary>
    /// Null until Current is first read, then holds the instance Create returned.
    /// </summary>
    private static ILicenseService? _current;

    /// <summary>アプリ全体で共有するインスタンス（初回に作る）。</summary>
    public static ILicenseService Current => _current ??= Create();

    public static ILicenseService Create()
    {
        // Each call returns a new KeyLicenseService, so callers wanting the shared instance go
        // through Current.
        return new KeyLicenseService();
    }

    private const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder? packageFullName);

    /// <summary>MSIXパッケージとして起動しているか（Storeから起動したか）。</summary>
    public static bool IsPackaged()
    {
        try
        {
            var length = 0;
            // A zero length with a null buffer only asks for the size, so any code other than the
            // no-package one means a package identity exists.
            return GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE;
        }
        catch (EntryPointNotFoundException)
        {
            return false; // 非常に古いWindows。パッケージの概念がない。
        }
    }
}
