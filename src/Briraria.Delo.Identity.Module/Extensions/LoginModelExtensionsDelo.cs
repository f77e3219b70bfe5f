/*
 * Reads optional string entries from a login model's Items dictionary through extension methods,
 * one per key constant declared here. Each reader returns null when Items is null or lacks its
 * key, so callers get null for an absent entry.
 */
namespace Briraria.Delo.Identity.Module.Extensions;

using Briraria.Platform.Identity.Model;

public static class LoginModelExtensionsDelo
{
    /// <summary>
    /// These keys are shared by whoever writes ILoginModel.Items and by the readers below; changing
    /// a value stops lookups of entries stored under the old text.
    /// </summary>
    public const string TechRightSystemParms = "TechRightSystemParms";
    public const string TechRightUsers = "TechRightUsers";
    public const string LicenseWarningChecked = "LicenseWarningChecked";
    public const string BindUserName = "BindUserName";
    public const string BindCurrentScheme = "BindCurrentScheme";

    public static string SystemParmsRight(this ILoginModel model)
    {
        // Checking for a null dictionary and a missing key first means the indexer is only reached
        // for a present key; every reader below repeats this pattern.
        if (model.Items == null || !model.Items.ContainsKey(TechRightSystemParms))
        {
            return null;
        }

        return model.Items[TechRightSystemParms];

    }

    /// <summary>
    /// Получить права для модуля администрирование Delo.
    /// </summary>
    public static string UsersRight(this ILoginModel model)
    {
        if (model.Items == null || !model.Items.ContainsKey(TechRightUsers))
        {
            return null;
        }

        return model.Items[TechRightUsers];
    }

    public static string UserName(this ILoginModel model)
    {
        if (model.Items == null || !model.Items.ContainsKey(BindUserName))
        {
            return null;
        }

        return model.Items[BindUserName];
    }

    public static string CurrentScheme(this ILoginModel model)
    {
        if (model.Items == null || !model.Items.ContainsKey(BindCurrentScheme))
        {
            return null;
        }

        return model.Items[BindCurrentScheme];
    }

    public static string LicenseWarning(this ILoginModel model)
    {
        if (model.Items == null || !model.Items.ContainsKey(LicenseWarningChecked))
        {
            return null;
        }

        return model.Items[LicenseWarningChecked];
    }
}
