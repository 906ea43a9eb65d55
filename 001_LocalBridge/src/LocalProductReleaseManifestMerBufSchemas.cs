using RalraRia.QuavoNia.MerBuf;

namespace LocalBridge;

/// <summary>
/// Schemas for the release manifest, its per-platform artifacts and the job-dispatch command, keyed
/// by entity name so lookups and registration share one table.
/// </summary>
internal static class LocalProductReleaseManifestMerBufSchemas
{
	public static readonly IReadOnlyDictionary<string, MerBufEntitySchema> ByName = new Dictionary<string, MerBufEntitySchema>
	{
		["LocalProductReleaseArtifactInfo"] = new(
			"LocalProductReleaseArtifactInfo",
			"LOCALPRODUCTRELEASEARTIFACTINFO",
			new[]
			{
				Column("Platform", MerBufType.BT_UnicodeStringBC),
				Column("Architecture", MerBufType.BT_UnicodeStringBC),
				Column("PackageType", MerBufType.BT_UnicodeStringBC),
				Column("PackageUri", MerBufType.BT_UnicodeStringBC),
				Column("Sha256", MerBufType.BT_UnicodeStringBC),
				Column("SignatureUri", MerBufType.BT_UnicodeStringBC, MerBufColumnOptions.IsNullable),
				Column("IsRequired", MerBufType.BT_Boolean)
			},
			new Dictionary<string, MerBufType>(0),
			new Dictionary<string, string>(0)),
		["LocalProductReleaseManifestContainer"] = new(
			"LocalProductReleaseManifestContainer",
			"LOCALPRODUCTRELEASEMANIFESTCONTAINER",
			new[]
			{
				Column("ProductName", MerBufType.BT_UnicodeStringBC),
				Column("ReleaseChannel", MerBufType.BT_UnicodeStringBC),
				Column("Version", MerBufType.BT_UnicodeStringBC),
				Column("MinimumSupportedVersion", MerBufType.BT_UnicodeStringBC),
				Column("PublishedUtc", MerBufType.BT_TimestampBC),
				Column("Artifacts", MerBufType.BT_Struct, isArray: true, structTypeName: "LocalProductReleaseArtifactInfo")
			},
			new Dictionary<string, MerBufType> { ["Artifacts"] = MerBufType.BT_Struct },
			new Dictionary<string, string> { ["Artifacts"] = "LocalProductReleaseArtifactInfo" }),
		["LocaldJobDispatchCommand"] = new(
			"LocaldJobDispatchCommand",
			"LOCALDJOBDISPATCHCOMMAND",
			new[]
			{
				Column("ProtocolVersion", MerBufType.BT_Int32),
				Column("CommandId", MerBufType.BT_UnicodeStringBC),
				Column("SourceUsdId", MerBufType.BT_Int64),
				Column("TargetUsdId", MerBufType.BT_Int64),
				Column("TargetId", MerBufType.BT_UnicodeStringBC),
				Column("CommandType", MerBufType.BT_UnicodeStringBC),
				Column("CommandPayloadJson", MerBufType.BT_UnicodeStringBC),
				Column("QueuedAtUtc", MerBufType.BT_TimestampBC)
			},
			new Dictionary<string, MerBufType>(0),
			new Dictionary<string, string>(0))
	};

	/// <summary>
	/// Touching any static member runs this once, so every schema is registered with the serializer
	/// before the class is first used.
	/// </summary>
	static LocalProductReleaseManifestMerBufSchemas()
	{
		MerBufEntitySerializer.RegisterSchemas(ByName);
	}

	public static void EnsureRegistered()
	{
		// Reading the dictionary forces the static constructor to run; the value itself is
		// discarded.
		_ = ByName.Count;
	}

	public static bool TryGetByName(string name, out MerBufEntitySchema schema)
	{
		// On a miss the out value is null despite the non-nullable type, so callers must check the
		// return value first.
		return ByName.TryGetValue(name, out schema!);
	}

	/// <summary>
	/// Only arrays of structs need isArray and structTypeName; every other column keeps the
	/// defaults.
	/// </summary>
	private static MerBufColumnDefinition Column(
		string name,
		MerBufType type,
		MerBufColumnOptions options = MerBufColumnOptions.None,
		bool isArray = false,
		string? structTypeName = null)
	{
		// The fourth argument is always left at its default here.
		return new MerBufColumnDefinition(name, type, options, default, isArray, structTypeName);
	}
}
