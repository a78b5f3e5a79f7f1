/*
 * Unit tests that call server types directly, with no HTTP round trip, and check them against
 * small hand-worked inputs. Some tests depend on static state. The cipher test loads a second copy
 * of the assembly to see the state before any key is applied, and then applies keys in the normal
 * copy. The console test redirects the process-wide Console.Out, so it runs in a collection that
 * xUnit never runs in parallel with others.
 */
using System.Runtime.Loader;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;

namespace Server.Tests;

public class CoreTests
{
    [Fact]
    public void Ciphers_RefuseWithoutKeys_AndRoundTripWithThem()
    {
        // A fresh load of the server assembly has no keys applied yet.
        var context = new AssemblyLoadContext("fresh", isCollectible: true);
        // A collectible context gets its own copy of the assembly's statics, so keys that other
        // tests have already applied in the default context do not reach it.
        var fresh = context.LoadFromAssemblyPath(typeof(TripleDesCipher).Assembly.Location);
        // The type from the fresh context is a different type from the compiled one, so it is
        // reached by reflection. GetType with a bare nameof finds it only because TripleDesCipher
        // has no namespace, and the flags find Encrypt only because it is static and non-public.
        var encrypt = fresh.GetType(nameof(TripleDesCipher))!.GetMethod(nameof(TripleDesCipher.Encrypt), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
        // A method called through Invoke wraps whatever it throws in TargetInvocationException, so
        // the real error is checked on InnerException.
        var error = Assert.Throws<System.Reflection.TargetInvocationException>(() => encrypt.Invoke(null, ["x"]));
        Assert.IsType<InvalidOperationException>(error.InnerException);
        // Unloading releases the second copy, so its statics do not linger for later tests.
        context.Unload();

        KeyLoader.ApplyPrimaryKey();
        KeyLoader.ApplySecondaryKey();
        // The text contains a non-ASCII character, so the round trip also shows that the encoding
        // is kept.
        var secret = TripleDesCipher.Encrypt("secret ä");
        Assert.NotEqual("secret ä", secret);
        Assert.Equal("secret ä", TripleDesCipher.Decrypt(secret));
        var element = new XElement("key", new XElement("value", "42"));
        // XElement compares by reference, so the two trees are compared through their serialized
        // text.
        Assert.Equal(element.ToString(), XmlAesCrypto.DecryptXml(XmlAesCrypto.EncryptXml(element)).ToString());
    }

    [Fact]
    public void HexDecoding_ReadsLettersAndDropsAnOddLastCharacter()
    {
        // Upper-case and lower-case letters both decode, so "Ff" gives 0xff.
        Assert.Equal(new byte[] { 0x0a, 0xff, 0x12 }, CharCodec.DecodeToBytes("0aFf12"));
        // "123" makes one full pair, "12", and the lone "3" is dropped, which gives one byte.
        Assert.Equal(new byte[] { 0x12 }, CharCodec.DecodeToBytes("123"));
        // A character outside 0-9 and a-f gives ArgumentException.
        Assert.Throws<ArgumentException>(() => CharCodec.DecodeToBytes("0g"));
    }

    [Fact]
    public void SignedRecord_ComputesKeyAndChecksum_AndRecomputesOnlyAfterAChange()
    {
        var record = new SignedRecord { Name = "n", Description = "d" };
        // The element names are looked up in TextResources by id. Serializing shows that Key and
        // Checksum are already filled, and they are Base64 in the XML.
        var xml = XElement.Parse(record.ToXml(true));
        var key = record.Key;
        Assert.Equal(Convert.ToBase64String(key), xml.Element(TextResources.GetString(31216))!.Value);
        Assert.Equal(Convert.ToBase64String(record.Checksum), xml.Element(TextResources.GetString(31002))!.Value);

        record.Description = "d";
        // Assigning the value the record already holds keeps the same Key array, so nothing is
        // signed again.
        Assert.Same(key, record.Key);

        // StateValues gives back its id, so Level becomes 8. The new input to the signature gives
        // a different Key.
        record.Level = StateValues.GetValue(8);
        var afterLevel = record.Key;
        // xUnit compares arrays element by element, so this checks the bytes and not the
        // references.
        Assert.NotEqual(key, afterLevel);

        record.Description = "other";
        Assert.NotEqual(afterLevel, record.Key);
        // Level accepts 8 and refuses 9 with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => record.Level = StateValues.GetValue(8) + 1);
    }

    [Fact]
    public void LicensePair_ParsesTrimmed_BlankIsNull_AndShows()
    {
        // The same key always hashes to the same value, and a different key hashes to a different
        // value.
        Assert.Equal(LicenseKeyHashGenerator.GenerateHash("KEY-1"), LicenseKeyHashGenerator.GenerateHash("KEY-1"));
        Assert.NotEqual(LicenseKeyHashGenerator.GenerateHash("KEY-1"), LicenseKeyHashGenerator.GenerateHash("KEY-2"));

        // The separator comes from TextResources. Spaces around the name and the key are trimmed,
        // and the result is a Licensed pair.
        var pair = TagPair.Parse(" name " + TextResources.vty(31512) + " key ")!;
        Assert.Equal(new TagPair(LicenseType.Licensed, "name", "key"), pair);
        Assert.Equal("name" + TextResources.vty(31488) + "key", pair.ToDisplayText());
        // Input that is only spaces parses to null and not to a pair.
        Assert.Null(TagPair.Parse("  "));
        // This text parses to the Empty pair, which displays as a text of its own.
        Assert.Equal(TagPair.Empty, TagPair.Parse(TextResources.vty(31518)));
        Assert.Equal(TextResources.vty(31494), TagPair.Empty.ToDisplayText());
    }

    [Fact]
    public async Task UiJson_FormatterWritesIndentedCamelCase_AndNdJsonWriterOneObjectALine()
    {
        var context = new DefaultHttpContext { Response = { Body = new MemoryStream() } };
        await UiRequestJsonOutputFormatter.Default.WriteAsync(new OutputFormatterWriteContext(context, (stream, encoding) => new StreamWriter(stream, encoding), typeof(object), new { FirstName = "Ann" }));
        // The formatter indents by two spaces and writes names in camelCase. Line endings are
        // normalized so that the check holds on any OS.
        Assert.Equal("{\n  \"firstName\": \"Ann\"\n}", Encoding.UTF8.GetString(((MemoryStream)context.Response.Body).ToArray()).ReplaceLineEndings("\n"));

        var lines = new MemoryStream();
        await new[] { new { Id = 1 }, new { Id = 2 } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(lines);
        // Each object is written compact on its own line, and each line ends with "\n", including
        // the last.
        Assert.Equal("{\"id\":1}\n{\"id\":2}\n", Encoding.UTF8.GetString(lines.ToArray()));
    }

    [Fact]
    public void ReportModels_ComputeDurationShareAndDisplayKey()
    {
        var start = new DateTime(2026, 1, 1, 9, 0, 0);
        // Duration is in seconds: 09:00:00 to 09:01:30 gives 90.
        Assert.Equal(90, new DetailRow { Start = start, End = start.AddSeconds(90) }.Duration);

        var result = new GroupReportResult { TotalHours = 2, HourPercentage = 0.5 };
        // Passing 8 turns the stored share of 0.5 into 0.25, while leaving it out passes 0.5
        // through unchanged.
        Assert.Equal(0.25, new GroupReportViewModel(result, ReportGroupType.Tag, 8).HourPercentage);
        Assert.Equal(0.5, new GroupReportViewModel(result, ReportGroupType.Tag).HourPercentage);
        // For "Word", DisplayKey is its lower-case form, "word".
        Assert.Equal("word", new CategoryReportViewModel { DisplayName = "Word" }.DisplayKey);
    }
}

/// <summary>
/// Console.Out is shared by the whole process, so tests that replace it must not run beside any
/// other test.
/// </summary>
[CollectionDefinition(nameof(ConsoleCollection), DisableParallelization = true)]
public class ConsoleCollection;

[Collection(nameof(ConsoleCollection))]
public class ConsoleOutputTests
{
    [Fact]
    public void JsonConsoleOutput_JoinsPiecesUntilNewLine_AndDropsOtherKinds()
    {
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            var output = new JsonSerializedConsoleWriterOutput();
            output.Write(ConsoleWriterEntryType.Normal, "a", ConsoleLineEnding.None);
            // A piece without a NewLine ending is held back, so nothing is written yet.
            Assert.Equal("", writer.ToString());
            // Verbose entries are dropped completely, even when they end a line.
            output.Write(ConsoleWriterEntryType.Verbose, "skipped", ConsoleLineEnding.NewLine);
            output.Write(ConsoleWriterEntryType.Normal, "b", ConsoleLineEnding.NewLine);
            output.Write(ConsoleWriterEntryType.Error, "c", ConsoleLineEnding.NewLine);
        }
        finally
        {
            // Restoring in finally keeps a failed assert from leaving the console redirected for
            // later tests.
            Console.SetOut(original);
        }
        // The held-back "a" and "b" join into one Normal entry, and each entry is written as one
        // JSON line.
        Assert.Equal(
            "{\"entryType\":\"Normal\",\"entry\":\"ab\"}" + Environment.NewLine + "{\"entryType\":\"Error\",\"entry\":\"c\"}" + Environment.NewLine,
            writer.ToString());
    }
}
