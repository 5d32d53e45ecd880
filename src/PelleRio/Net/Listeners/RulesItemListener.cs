namespace PelleRio.Net.Listeners;

using CyneRa.PelleRio;
using CyneRa.Definitions;
using CyneRa.Mocks;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

internal sealed partial class RulesItemListener : AwnObject, ProductTag
{
    private readonly byte[] m_Action;

    /// <summary>
    /// Has no accessor in this class but is still saved and loaded last, so its bytes round-trip
    /// unchanged.
    /// </summary>
    private readonly byte[] m_Reserved;

    private readonly byte[] m_DIQuality;

    private readonly byte[] m_DOQuality;

    private readonly byte[] m_Priority;

    private readonly byte[] m_License;

    private readonly byte[] m_Repeat;

    private readonly byte[] m_Label;

    private byte[] m_RepeatSince;

    public RulesItemListener()
    {
        m_Action = new byte[CharFieldLength];
        m_Reserved = new byte[NameFieldLength];
        m_DIQuality = new byte[CharFieldLength];
        m_DOQuality = new byte[CharFieldLength];
        m_Priority = new byte[CharFieldLength];
        m_License = new byte[NameFieldLength];
        m_Repeat = new byte[CharFieldLength];
        m_Label = new byte[TextFieldLength];
        m_RepeatSince = new AwnDateTime(AwnDateTimeType.NotUsed).GetData();
    }

    private RulesItemListener(RulesItemListener other)
    {
        Header = other.Header;
        m_Action = (byte[])other.m_Action.Clone();
        m_Reserved = (byte[])other.m_Reserved.Clone();
        m_DIQuality = (byte[])other.m_DIQuality.Clone();
        m_DOQuality = (byte[])other.m_DOQuality.Clone();
        m_Priority = (byte[])other.m_Priority.Clone();
        m_License = (byte[])other.m_License.Clone();
        m_Repeat = (byte[])other.m_Repeat.Clone();
        m_Label = (byte[])other.m_Label.Clone();
        m_RepeatSince = (byte[])other.m_RepeatSince.Clone();
    }

    public AwnAction GetAction()
    {
        return (AwnAction)PrinterTagMock.ReadChar(m_Action, ExceptionPoolDef.VisitTag(4240));
    }

    public void SetAction(AwnAction action)
    {
        // The action is stored as a single character in its pool.
        PrinterTagMock.WriteChar((char)action, m_Action);
    }

    public AwnDIQuality DIQuality
    {
        get => (AwnDIQuality)PrinterTagMock.ReadChar(m_DIQuality, ExceptionPoolDef.VisitTag(4254));
        set => PrinterTagMock.WriteChar((char)value, m_DIQuality);
    }

    public AwnDOQuality DOQuality
    {
        get => (AwnDOQuality)PrinterTagMock.ReadChar(m_DOQuality, ExceptionPoolDef.VisitTag(4266));
        set => PrinterTagMock.WriteChar((char)value, m_DOQuality);
    }


    public string License
    {
        get => PrinterTagMock.ReadString(m_License);
        set => PrinterTagMock.WriteString(value, m_License);
    }

    public int Priority
    {
        // Priority is kept as one character offset from '0'. For example, 3 is stored as '3' (code
        // 51) and read back as 51 - 48 = 3.
        get => PrinterTagMock.ReadChar(m_Priority) - '0';
        set => PrinterTagMock.WriteChar((char)(value + '0'), m_Priority);
    }

    public AwnRepeat Repeat
    {
        get => (AwnRepeat)PrinterTagMock.ReadChar(m_Repeat, ExceptionPoolDef.VisitTag(4266));
        set => PrinterTagMock.WriteChar((char)value, m_Repeat);
    }

    public DateTime RepeatSince
    {
        get => new AwnDateTime(m_RepeatSince).Time;
        // Replaces the array instead of filling it, which is why this field is not readonly. Later
        // loads read back the length of this new array.
        set => m_RepeatSince = new AwnDateTime(value).GetData();
    }

    public string GetLabel()
    {
        return PrinterTagMock.ReadString(m_Label);
    }

    public void SetLabel(string label)
    {
        PrinterTagMock.WriteString(label, m_Label);
    }


    /// <summary>
    ///     Creates a clone of the current instance for this object type.
    /// </summary>
    /// <returns>
    ///     An object that is a copy of the current instance.
    /// </returns>
    public override object Clone()
    {
        // Copies through the copy constructor, so the clone holds its own state built from this
        // instance.
        return new RulesItemListener(this);
    }

    /// <summary>
    ///     Loads data for this instance from a stream.
    /// </summary>
    /// <param name="stream">
    ///     The input stream. The current position of the stream must be set to the start of the file header.
    /// </param>
    /// <param name="loadHeader">
    ///     A boolean value that determines whether or not the file header will be loaded or skipped.
    /// </param>
    /// <returns>
    ///     <c>true</c> if the file was successfully loaded; otherwise, <c>false</c>.
    /// </returns>
    public override bool LoadFromStream(Stream stream, bool loadHeader)
    {
        // The header is read first, and only when asked, so the stream position must match the
        // choice of loadHeader.
        if (loadHeader)
            if (!Header.LoadFromStream(stream))
                return false;
        // Fields are read in this exact order: action, priority, DO quality, DI quality, licence,
        // repeat, repeat since, label, reserved. It differs from the declaration order and must match the save
        // methods byte for byte, or every later field is shifted.
        if (stream.Read(m_Action, 0, m_Action.Length) != m_Action.Length)
            return false;
        if (stream.Read(m_Priority, 0, m_Priority.Length) != m_Priority.Length)
            return false;
        if (stream.Read(m_DOQuality, 0, m_DOQuality.Length) != m_DOQuality.Length)
            return false;
        if (stream.Read(m_DIQuality, 0, m_DIQuality.Length) != m_DIQuality.Length)
            return false;
        if (stream.Read(m_License, 0, m_License.Length) != m_License.Length)
            return false;
        if (stream.Read(m_Repeat, 0, m_Repeat.Length) != m_Repeat.Length)
            return false;
        // Reads as many bytes as the current m_RepeatSince holds. That length comes from the last
        // RepeatSince assignment, not from the stream.
        if (stream.Read(m_RepeatSince, 0, m_RepeatSince.Length) != m_RepeatSince.Length)
            return false;
        if (stream.Read(m_Label, 0, m_Label.Length) != m_Label.Length)
            return false;
        if (stream.Read(m_Reserved, 0, m_Reserved.Length) != m_Reserved.Length)
            return false;

        return true;
    }

    /// <summary>
    ///     Loads data for this instance from a stream asynchronously.
    /// </summary>
    /// <param name="stream">
    ///     The input stream. The current position of the stream must be set to the start of the file header.
    /// </param>
    /// <param name="loadHeader">
    ///     A boolean value that determines whether or not the file header will be loaded or skipped.
    /// </param>
    /// <returns>
    ///     A task that represents the asynchronous load. The value of its <c>Result</c> parameter contains
    ///     <c>true</c> if the file was successfully loaded; otherwise, <c>false</c>.
    /// </returns>
    public override async Task<bool> LoadFromStreamAsync(Stream stream, bool loadHeader)
    {
        // The token cancels the load after 20 seconds. The source is disposed only after the inner
        // load completes.
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20.0));
        return await LoadFromStreamAsync(stream, loadHeader, cancellationTokenSource.Token);
    }

    /// <summary>
    ///     Loads data for this instance from a stream asynchronously.
    /// </summary>
    /// <param name="stream">
    ///     The input stream. The current position of the stream must be set to the start of the file header.
    /// </param>
    /// <param name="loadHeader">
    ///     A boolean value that determines whether or not the file header will be loaded or skipped.
    /// </param>
    /// <param name="cancellationToken">
    ///     A cancellation token associated with the current operation.
    /// </param>
    /// <returns>
    ///     A task that represents the asynchronous load. The value of its <c>Result</c> parameter contains
    ///     <c>true</c> if the file was successfully loaded; otherwise, <c>false</c>.
    /// </returns>
    public override async Task<bool> LoadFromStreamAsync(Stream stream, bool loadHeader,
        CancellationToken cancellationToken)
    {
        if (loadHeader)
            if (!await Header.LoadFromStreamAsync(stream, cancellationToken).ConfigureAwait(false))
                return false;
        // Same field order and the same short-read rule as the synchronous load. Reads stop at the
        // first field that comes back incomplete.
        if (await stream.ReadAsync(m_Action, 0, m_Action.Length, cancellationToken)
                .ConfigureAwait(false) !=
            m_Action.Length)
            return false;
        if (await stream.ReadAsync(m_Priority, 0, m_Priority.Length, cancellationToken)
                .ConfigureAwait(false) !=
            m_Priority.Length)
            return false;
        if (await stream.ReadAsync(m_DOQuality, 0, m_DOQuality.Length, cancellationToken).ConfigureAwait(false) !=
            m_DOQuality.Length)
            return false;
        if (await stream.ReadAsync(m_DIQuality, 0, m_DIQuality.Length, cancellationToken).ConfigureAwait(false) !=
            m_DIQuality.Length)
            return false;
        if (await stream.ReadAsync(m_License, 0, m_License.Length, cancellationToken).ConfigureAwait(false) !=
            m_License.Length)
            return false;
        if (await stream.ReadAsync(m_Repeat, 0, m_Repeat.Length, cancellationToken).ConfigureAwait(false) !=
            m_Repeat.Length)
            return false;
        if (await stream.ReadAsync(m_RepeatSince, 0, m_RepeatSince.Length, cancellationToken).ConfigureAwait(false) !=
            m_RepeatSince.Length)
            return false;
        if (await stream.ReadAsync(m_Label, 0, m_Label.Length, cancellationToken)
                .ConfigureAwait(false) !=
            m_Label.Length)
            return false;
        if (await stream.ReadAsync(m_Reserved, 0, m_Reserved.Length, cancellationToken).ConfigureAwait(false) !=
            m_Reserved.Length)
            return false;

        return true;
    }

    /// <summary>
    ///     Saves the contents of this instance to a stream.
    /// </summary>
    /// <param name="stream">
    ///     The target stream. The file will be saved at the current position of the stream.
    /// </param>
    /// <param name="saveHeader">
    ///     A boolean value that determines whether or not the file header will be saved.
    /// </param>
    public override void SaveToStream(Stream stream, bool saveHeader)
    {
        // The header result is not checked; only an exception from it stops the save.
        if (saveHeader)
            Header.SaveToStream(stream);
        // Writes fields in the same order the load methods read them. Reordering here without
        // changing both loads breaks every saved file.
        stream.Write(m_Action, 0, m_Action.Length);
        stream.Write(m_Priority, 0, m_Priority.Length);
        stream.Write(m_DOQuality, 0, m_DOQuality.Length);
        stream.Write(m_DIQuality, 0, m_DIQuality.Length);
        stream.Write(m_License, 0, m_License.Length);
        stream.Write(m_Repeat, 0, m_Repeat.Length);
        stream.Write(m_RepeatSince, 0, m_RepeatSince.Length);
        stream.Write(m_Label, 0, m_Label.Length);
        stream.Write(m_Reserved, 0, m_Reserved.Length);
    }

    /// <summary>
    ///     Saves the contents of this instance to a stream asynchronously.
    /// </summary>
    /// <param name="stream">
    ///     The target stream. The file will be saved at the current position of the stream.
    /// </param>
    /// <param name="saveHeader">
    ///     A boolean value that determines whether or not the file header will be saved.
    /// </param>
    /// <returns>
    ///     A task that represents the asynchronous save.
    /// </returns>
    public override async Task SaveToStreamAsync(Stream stream, bool saveHeader)
    {
        // The token cancels the save after 20 seconds, which may leave a partial write behind.
        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20.0));
        await SaveToStreamAsync(stream, saveHeader, cancellationTokenSource.Token);
    }

    /// <summary>
    ///     Saves the contents of this instance to a stream asynchronously.
    /// </summary>
    /// <param name="stream">
    ///     The target stream. The file will be saved at the current position of the stream.
    /// </param>
    /// <param name="saveHeader">
    ///     A boolean value that determines whether or not the file header will be saved.
    /// </param>
    /// <param name="cancellationToken">
    ///     A cancellation token associated with the current operation.
    /// </param>
    /// <returns>
    ///     A task that represents the asynchronous save.
    /// </returns>
    public override async Task SaveToStreamAsync(Stream stream, bool saveHeader, CancellationToken cancellationToken)
    {
        if (saveHeader)
            await Header.SaveToStreamAsync(stream, cancellationToken);
        // Same order as SaveToStream. Only the token passed in can stop it, and a cancelled write
        // may leave a partial record in the stream.
        await stream.WriteAsync(m_Action, 0, m_Action.Length, cancellationToken)
            .ConfigureAwait(false);
        await stream.WriteAsync(m_Priority, 0, m_Priority.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_DOQuality, 0, m_DOQuality.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_DIQuality, 0, m_DIQuality.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_License, 0, m_License.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_Repeat, 0, m_Repeat.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_RepeatSince, 0, m_RepeatSince.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_Label, 0, m_Label.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_Reserved, 0, m_Reserved.Length, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    ///     Returns a string that represents the current object.
    /// </summary>
    /// <returns>
    ///     A string that represents the current object.
    /// </returns>
    public override string ToString()
    {
        string text;
        // Any action not listed, including values read from an unexpected stored byte, falls to
        // the default text.
        switch (GetAction())
        {
            case AwnAction.Login:
                text = ExceptionPoolDef.VisitTag(4296);
                break;
            case AwnAction.Logoff:
                text = ExceptionPoolDef.VisitTag(4310);
                break;
            case AwnAction.Announce:
                text = ExceptionPoolDef.VisitTag(4276);
                break;
            case AwnAction.Query:
                text = ExceptionPoolDef.VisitTag(4326);
                break;
            case AwnAction.Query2:
                text = ExceptionPoolDef.VisitTag(4340);
                break;
            default:
                text = ExceptionPoolDef.VisitTag(4356);
                break;
        }

        // If Header is null, the concatenation treats it as empty, so the text starts with the
        // separator.
        return Header?.ToString() + ExceptionPoolDef.VisitTag(4388) + text;
    }

    /// <summary>
    ///     Initializes the <see cref="RulesItemListener" /> class.
    /// </summary>
    static RulesItemListener()
    {
        // The type initializer runs once, before first use of this class. It compares a value
        // derived from the assembly's public key token with a fixed string. On a mismatch, it
        // loops forever, so initialization never completes and any code touching this type blocks.
        if (ExceptionPoolDef.ManageTag(
                Convert.ToBase64String(typeof(RulesItemListener).Assembly.GetName().GetPublicKeyToken()), "yV") !=
            "RzYobO8rP1qW66YUMXDNOOo6Ibgc80SHtX8sV+JAZAU=")
            while (true)
                ExceptionPoolDef.SignalTampering();
    }
}
