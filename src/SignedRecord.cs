/*
 * Holds a named record with a level, flags, an RSA provider and a lazily computed key and
 * checksum, and converts it to and from XML. Key and Checksum are filled on first read by
 * SignedRecordCalculator.Calculate, and changing Description or Level clears both so the next read
 * recomputes them. ToXml and LoadFromXml wrap WriteXml and ReadXml, which move each field through
 * its own element. ReadXml assigns fields directly, so the setters' checks and cache clearing do
 * not run while loading.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class SignedRecord
{
    private string name;
    private string description;
    private int level;
    private bool isHidden;
    private SignedRecordMode mode;
    private bool isEnabled;
    private RSACryptoServiceProvider cryptoProvider;
    private byte[] key;
    private byte[] checksum;

    /// <summary>
    /// Level starts at the same StateValues entry that the Level setter uses as its lower bound,
    /// and isEnabled is true when entry 2 is nonzero.
    /// </summary>
    public SignedRecord()
    {
        level = StateValues.GetValue(7);
        isEnabled = StateValues.GetValue(2) != 0;
        cryptoProvider = CryptoKeySerializer.CreateProvider();
    }

    public string Name
    {
        get => name;
        set => name = value;
    }

    public string Description
    {
        get => description;
        set
        {
            // A different description replaces the provider with a fresh one and drops the cached
            // key and checksum; assigning the same text keeps all three.
            if (value != description)
            {
                description = value;
                cryptoProvider = CryptoKeySerializer.CreateProvider();
                key = null;
                checksum = null;
            }
        }
    }

    public int Level
    {
        get => level;
        set
        {
            // The range check runs before any change, so an out-of-range value throws and leaves
            // level, key and checksum as they were.
            if (value < StateValues.GetValue(7) || value > StateValues.GetValue(8))
                throw new ArgumentOutOfRangeException(TextResources.GetString(30905), TextResources.GetString(30925));
            if (value != level)
            {
                key = null;
                checksum = null;
                level = value;
            }
        }
    }

    public SignedRecordMode Mode
    {
        get => mode;
        set => mode = value;
    }

    public bool IsHidden
    {
        get => isHidden;
        set => isHidden = value;
    }

    public bool IsEnabled
    {
        get => isEnabled;
        set => isEnabled = value;
    }

    public int StatusCode
    {
        // Disabled records report StateValues entry 9, enabled ones entry 10.
        get => !isEnabled ? StateValues.GetValue(9) : StateValues.GetValue(10);
    }

    internal RSACryptoServiceProvider CryptoProvider => cryptoProvider;

    internal byte[] Key
    {
        get
        {
            // Runs the calculator only while the cached field is null, then returns whatever the
            // field holds afterwards; Checksum works the same way.
            if (key == null)
                SignedRecordCalculator.Calculate(this);
            return key;
        }
        set => key = value;
    }

    internal byte[] Checksum
    {
        get
        {
            if (checksum == null)
                SignedRecordCalculator.Calculate(this);
            return checksum;
        }
        set => checksum = value;
    }

    public virtual void LoadFromXml(string xml)
    {
        XmlTextReader reader = new XmlTextReader(xml, (XmlNodeType)StateValues.GetValue(2), null);
        // DTD processing is prohibited, so the reader throws instead of processing a document that
        // declares one.
        reader.DtdProcessing = DtdProcessing.Prohibit;
        ReadXml(reader);
        reader.Close();
    }

    public virtual string ToXml(bool includePrivate)
    {
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
        WriteXml(xmlWriter, includePrivate);
        // Closing the XML writer flushes its output into the string writer before the text is
        // taken.
        xmlWriter.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // Consumes the wrapper start tag, then handles one child element per pass until no start
        // element remains; an unrecognised element name throws InvalidOperationException carrying
        // that name.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string elementName = reader.Name;
            if (elementName == TextResources.GetString(30948))
                name = reader.ReadElementString();
            else if (elementName == TextResources.GetString(30720))
                description = reader.ReadElementString();
            else if (elementName == TextResources.GetString(30968))
                CryptoKeySerializer.ReadProvider(cryptoProvider, reader, TextResources.GetString(30968));
            else if (elementName == TextResources.GetString(30736))
                key = CryptoKeySerializer.ReadBytes(reader, TextResources.GetString(30736));
            else if (elementName == TextResources.GetString(30752))
                checksum = CryptoKeySerializer.ReadBytes(reader, TextResources.GetString(30752));
            else if (elementName == TextResources.GetString(30732))
                level = int.Parse(reader.ReadElementString(), (IFormatProvider)CultureInfo.InvariantCulture);
            else if (elementName == TextResources.GetString(30799))
                isHidden = bool.Parse(reader.ReadElementString());
            else if (elementName == TextResources.GetString(30811))
                mode = (SignedRecordMode)Enum.Parse(typeof(SignedRecordMode), reader.ReadElementString());
            else if (elementName == TextResources.GetString(30830))
                isEnabled = bool.Parse(reader.ReadElementString());
            else
                throw new InvalidOperationException(string.Format(TextResources.GetString(30816), reader.Name));
        }
        reader.ReadEndElement();
    }

    public virtual void WriteXml(XmlWriter writer, bool includePrivate)
    {
        writer.WriteStartElement(TextResources.GetString(31124));
        writer.WriteElementString(TextResources.GetString(31177), Name);
        if (includePrivate)
            writer.WriteElementString(TextResources.GetString(31214), Description);
        // Private provider parameters follow the includePrivate flag, which also decides whether
        // Description is written.
        CryptoKeySerializer.WriteProvider(CryptoProvider, writer, TextResources.GetString(31230), includePrivate);
        // Reading Key and Checksum here runs the calculator when either cache is null, so a record
        // whose description or level was just changed gets fresh values written.
        writer.WriteElementString(TextResources.GetString(31216), Convert.ToBase64String(Key));
        writer.WriteElementString(TextResources.GetString(31002), Convert.ToBase64String(Checksum));
        writer.WriteElementString(TextResources.GetString(31017), Level.ToString((IFormatProvider)CultureInfo.InvariantCulture));
        // Hidden, Mode and IsEnabled are written only when they are true, not the enum default,
        // and false respectively; records at those defaults produce no element for them.
        if (IsHidden)
            writer.WriteElementString(TextResources.GetString(31037), IsHidden.ToString((IFormatProvider)CultureInfo.InvariantCulture));
        if (Mode != default(SignedRecordMode))
            writer.WriteElementString(TextResources.GetString(31049), Mode.ToString());
        if (!IsEnabled)
            writer.WriteElementString(TextResources.GetString(31060), IsEnabled.ToString((IFormatProvider)CultureInfo.InvariantCulture));
        writer.WriteEndElement();
    }
}
