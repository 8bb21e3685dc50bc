namespace MelreVan.Remote.Services;

/// <summary>Asks the platform for the Bluetooth (nearby devices) permission before a scan.</summary>
public static class BluetoothPermissions
{
    public static async Task<(bool Granted, string Message)> RequestAsync()
    {
        PermissionStatus status;
        try { status = await Permissions.RequestAsync<Permissions.Bluetooth>(); }
        // A target without runtime permissions has nothing to ask.
        catch (NotImplementedException) { return (true, string.Empty); }
        return status == PermissionStatus.Granted
            ? (true, string.Empty)
            : (false, "لم يُسمح باستخدام البلوتوث. اسمح للتطبيق بالوصول إلى «الأجهزة القريبة» من إعدادات الهاتف.");
    }
}
