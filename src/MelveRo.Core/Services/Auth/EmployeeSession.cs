using MelveRo.Core.Models;
using MelveRo.Core.Views;

namespace MelveRo.Core.Services.Auth;

public sealed class EmployeeSession
{
    public EmployeeIdentity Current { get; private set; } = EmployeeIdentity.Master("");
    public bool IsMaster => Current.IsMaster;
    public event Action? Changed;

    public void RefreshFromLicense()
    {
        Current = ServiceHost.License.GetIdentity();
        Changed?.Invoke();
    }

    internal void SetIdentityForTests(EmployeeIdentity id)
    {
        Current = id;
        Changed?.Invoke();
    }

    public void Reset()
    {
        Current = EmployeeIdentity.Master("");
        Changed?.Invoke();
    }

    public PermLevel Level(string module)  => Current.Level(module);
    public bool CanView(string module)   => Current.CanView(module);
    public bool CanEdit(string module)   => Current.CanEdit(module);
    public bool CanDelete(string module) => Current.CanDelete(module);

    /// <summary>True when the active account's level on the module is below
    /// <paramref name="need"/>; <paramref name="message"/> then explains what is
    /// not allowed.</summary>
    public bool Deny(string module, PermLevel need, out string message)
    {
        if (Level(module) >= need) { message = ""; return false; }
        var label = need switch
        {
            PermLevel.Edit => "التعديل",
            PermLevel.Full => "الحذف/التحكّم الكامل",
            _ => "العرض",
        };
        var mod = AppModule.Find(module)?.Label ?? module;
        message = $"صلاحيتك على «{mod}» لا تسمح بـ{label}. كلّم مدير المتجر لو محتاجها.";
        return true;
    }

    /// <summary>Shows a themed message box and returns true when denied. The caller
    /// is expected to bail out immediately on true.</summary>
    public bool DenyAndWarn(string module, PermLevel need)
    {
        if (!Deny(module, need, out var msg)) return false;
        MessageDialog.Show(msg, "صلاحية غير كافية",
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Warning);
        return true;
    }
}
