/* Stand-in for the ConfigurationManagerAttributes class that Jotunn ships (global namespace): a tag object passed in
   a ConfigDescription; IsAdminOnly marks a setting as the server admin's, synced to clients. Only stored here. */
public sealed class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
