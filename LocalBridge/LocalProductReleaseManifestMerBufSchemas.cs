/*
 * Defines MerBuf schemas for the release manifest, its artifacts and a locald job dispatch
 * command, and registers them with MerBufEntitySerializer. The static constructor runs on the
 * first use of the class, so EnsureRegistered lets a caller force registration before serializing.
 * TryGetByName reads the same map.
 */
using RalraRia.QuavoNia.MerBuf;

namespace LocalBridge;

internal static class LocalProductReleaseManifestMerBufSchemas
{
	/// <summary>
	/// Each schema gives its name, an upper-case form, its columns, and then maps from struct-typed
	/// column names to their MerBuf type and their struct type name. Only the container fills those
	/// maps, for its Artifacts array of artifact-info rows.
	/// </summary>
	public static readonly IReadOnlyDictionary<string, MerBufEntitySchema> ByName = new Dictionary<string, MerBufEntitySchema>
	{
		["LocalProductReleaseArtifactInfo"] = new(
			"LocalProductReleaseArtifactInfo",
			"LOCALPRODUCTRELEASEARTIFACTINFO",
			new[]
			{
				Column("Platform", MerBufType.String),
				Column("Architecture", MerBufType.String),
				Column("PackageType", MerBufType.String),
				Column("PackageUri", MerBufType.String),
				Column("Sha256", MerBufType.String),
				Column("SignatureUri", MerBufType.String, MerBufColumnOptions.Nullable),
				Column("IsRequired", MerBufType.Bool)
			},
			new Dictionary<string, MerBufType>(0),
			new Dictionary<string, string>(0)),
		["LocalProductReleaseManifestContainer"] = new(
			"LocalProductReleaseManifestContainer",
			"LOCALPRODUCTRELEASEMANIFESTCONTAINER",
			new[]
			{
				Column("ProductName", MerBufType.String),
				Column("ReleaseChannel", MerBufType.String),
				Column("Version", MerBufType.String),
				Column("MinimumSupportedVersion", MerBufType.String),
				Column("PublishedUtc", MerBufType.DateTimeOffset),
				Column("Artifacts", MerBufType.Struct, isArray: true, structTypeName: "LocalProductReleaseArtifactInfo")
			},
			new Dictionary<string, MerBufType> { ["Artifacts"] = MerBufType.Struct },
			new Dictionary<string, string> { ["Artifacts"] = "LocalProductReleaseArtifactInfo" }),
		["LocaldJobDispatchCommand"] = new(
			"LocaldJobDispatchCommand",
			"LOCALDJOBDISPATCHCOMMAND",
			new[]
			{
				Column("ProtocolVersion", MerBufType.Int32),
				Column("CommandId", MerBufType.String),
				Column("SourceUsdId", MerBufType.Int64),
				Column("TargetUsdId", MerBufType.Int64),
				Column("TargetId", MerBufType.String),
				Column("CommandType", MerBufType.String),
				Column("CommandPayloadJson", MerBufType.String),
				Column("QueuedAtUtc", MerBufType.DateTimeOffset)
			},
			new Dictionary<string, MerBufType>(0),
			new Dictionary<string, string>(0))
	};

	/// <summary>
	/// Field initializers run before this body, so ByName is already filled when it is registered.
	/// </summary>
	static LocalProductReleaseManifestMerBufSchemas()
	{
		MerBufEntitySerializer.RegisterSchemas(ByName);
	}

	public static void EnsureRegistered()
	{
		// Reading Count is enough to trigger the static constructor; the value itself is
		// discarded.
		_ = ByName.Count;
	}

	public static bool TryGetByName(string name, out MerBufEntitySchema schema)
	{
		// On a miss, schema is null despite its non-nullable type, so callers must check the
		// return value.
		return ByName.TryGetValue(name, out schema!);
	}

	private static MerBufColumnDefinition Column(
		string name,
		MerBufType type,
		MerBufColumnOptions options = MerBufColumnOptions.None,
		bool isArray = false,
		string? structTypeName = null)
	{
		// Passes default as the fourth argument for every column.
		return new MerBufColumnDefinition(name, type, options, default, isArray, structTypeName);
	}
}
