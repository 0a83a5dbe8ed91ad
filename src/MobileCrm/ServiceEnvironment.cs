namespace MobileCrm;

/// <summary>
/// Names of the service environments
/// </summary>
public static class ServiceEnvironment
{
	/// <summary>
	/// Constants are copied into calling assemblies at compile time, so changing one means
	/// rebuilding them.
	/// </summary>
	public const string Production = "Prod";
	public const string LocalDevelopment = "LocalDev";
	public const string Development = "Dev";
	public const string Beta = "Beta";
}
