using RalraRia.QuavoNia.MerBuf;
using Codec = RalraRia.QuavoNia.MerBuf.MerBuf;

namespace LocalSetup.Tests.MerBuf;

/// <summary>
/// Round trips of plain classes through registered entity schemas, plus the single-row document
/// builder.
/// </summary>
public class MerBufEntityTests
{
    public sealed class Part
    {
        public string? Label { get; set; }
        public int Count { get; set; }
    }

    public sealed class Order
    {
        public long Id { get; set; }
        public Part? Main { get; set; }
        public List<Part> Lines { get; set; } = new();
    }

    public sealed class Ledger
    {
        /// <summary>
        /// The field is deliberately named schema prefix "PO" + "_" + upper-case column
        /// "OrderDate". Ledger has no settable properties, so the round-trip test relies on both
        /// columns reaching their private fields.
        /// </summary>
        private DateTimeOffset _PO_ORDER_DATE;
        private string? _TotalText;

        public Ledger() { }

        public Ledger(DateTimeOffset orderDate, string total)
        {
            _PO_ORDER_DATE = orderDate;
            _TotalText = total;
        }

        public DateTimeOffset OrderDateValue => _PO_ORDER_DATE;
        public string? TotalTextValue => _TotalText;
    }

    private static readonly MerBufEntitySchema PartSchema = new("EntityTestPart", null,
    [
        new MerBufColumnDefinition("Label", MerBufType.String, MerBufColumnOptions.Nullable),
        new MerBufColumnDefinition("Count", MerBufType.Int32),
    ], new Dictionary<string, MerBufType>());

    private static readonly MerBufEntitySchema OrderSchema = new("EntityTestOrder", null,
    [
        new MerBufColumnDefinition("Id", MerBufType.Int64),
        new MerBufColumnDefinition("Main", MerBufType.Struct, MerBufColumnOptions.Nullable, structSchemaName: "EntityTestPart"),
        new MerBufColumnDefinition("Lines", MerBufType.Struct, MerBufColumnOptions.None, default, isArray: true, structSchemaName: "EntityTestPart"),
    ], new Dictionary<string, MerBufType> { ["Lines"] = MerBufType.Struct });

    private static readonly MerBufEntitySchema LedgerSchema = new("EntityTestLedger", "PO",
    [
        new MerBufColumnDefinition("OrderDate", MerBufType.DateTimeOffset),
        new MerBufColumnDefinition("TotalText", MerBufType.String, MerBufColumnOptions.Nullable),
    ], new Dictionary<string, MerBufType>());

    /// <summary>
    /// A static constructor registers the schemas once, before any test runs. They are keyed by
    /// Name, which is the value Order's struct columns give as structSchemaName.
    /// </summary>
    static MerBufEntityTests()
    {
        MerBufEntitySerializer.RegisterSchemas(new Dictionary<string, MerBufEntitySchema>
        {
            [PartSchema.Name] = PartSchema,
            [OrderSchema.Name] = OrderSchema,
            [LedgerSchema.Name] = LedgerSchema,
        });
    }

    [Fact]
    public void EntityWithNestedStructAndStructArrayRoundTrips()
    {
        var order = new Order
        {
            Id = 77,
            Main = new Part { Label = "main", Count = 2 },
            Lines = [new Part { Label = "a", Count = 1 }, new Part { Label = null, Count = 3 }],
        };

        var bytes = Codec.Write(MerBufEntitySerializer.WriteSingle(order, OrderSchema));
        var back = MerBufEntitySerializer.ReadSingle<Order>(Codec.Read(bytes), OrderSchema);

        Assert.Equal(77, back.Id);
        Assert.Equal(("main", 2), (back.Main!.Label, back.Main.Count));
        Assert.Equal([("a", 1), (null, 3)], back.Lines.Select(l => (l.Label, l.Count)));
    }

    [Fact]
    public void MembersReachedThroughBackingFieldsRoundTrip()
    {
        var date = new DateTimeOffset(2025, 3, 4, 5, 6, 7, TimeSpan.FromHours(1));
        var bytes = Codec.Write(MerBufEntitySerializer.WriteSingle(new Ledger(date, "12.50"), LedgerSchema));

        var back = MerBufEntitySerializer.ReadSingle<Ledger>(Codec.Read(bytes), LedgerSchema);

        Assert.Equal(date, back.OrderDateValue);
        Assert.Equal("12.50", back.TotalTextValue);
    }

    [Fact]
    public void DocumentBuilderBuildsOneRowWithMetadata()
    {
        var builder = new MerBufDocumentBuilder(PartSchema);
        // The key is lower-case "label" while the column is "Label". The later read of "x" shows
        // the lookup ignores case.
        builder.AddRow(new Dictionary<string, object?> { ["label"] = "x", ["Count"] = 5 });
        // This overwrites the row's Count, so 5 becomes the 9 asserted below.
        builder.SetColumnValue("Count", 9);
        builder.SetMetadata("source", [4, 2]);

        var document = Codec.Read(Codec.Write(builder.Build()));

        Assert.Equal(1u, document.RowCount);
        Assert.Equal(["x"], document.Columns[0].GetStringValues());
        Assert.Equal([9], document.Columns[1].GetValues<int>());
        Assert.Equal(new byte[] { 4, 2 }, document.Metadata["source"]);
        // The builder holds exactly one row: a second AddRow throws, and so does Build with no row
        // at all.
        Assert.Throws<InvalidOperationException>(() => builder.AddRow(new Dictionary<string, object?>()));
        Assert.Throws<InvalidOperationException>(() => new MerBufDocumentBuilder(PartSchema).Build());
    }
}
