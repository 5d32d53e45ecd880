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
    private readonly byte[] m_DefinitionPool;

    /// <summary>
    /// Has no accessor in this class but is still saved and loaded last, so its bytes round-trip
    /// unchanged.
    /// </summary>
    private readonly byte[] _ValuePool;

    private readonly byte[] _StructPool;

    private readonly byte[] paramsPool;

    private readonly byte[] interceptorPool;

    private readonly byte[] m_RefPool;

    private readonly byte[] m_AlgoPool;

    private readonly byte[] m_SetterPool;

    private byte[] m_ProxyPool;

    public RulesItemListener()
    {
        m_DefinitionPool = new byte[CharFieldLength];
        _ValuePool = new byte[NameFieldLength];
        _StructPool = new byte[CharFieldLength];
        paramsPool = new byte[CharFieldLength];
        interceptorPool = new byte[CharFieldLength];
        m_RefPool = new byte[NameFieldLength];
        m_AlgoPool = new byte[CharFieldLength];
        m_SetterPool = new byte[TextFieldLength];
        m_ProxyPool = new AwnDateTime(AwnDateTimeType.NotUsed).GetData();
    }

    private RulesItemListener(RulesItemListener other)
    {
        Header = other.Header;
        m_DefinitionPool = (byte[])other.m_DefinitionPool.Clone();
        _ValuePool = (byte[])other._ValuePool.Clone();
        _StructPool = (byte[])other._StructPool.Clone();
        paramsPool = (byte[])other.paramsPool.Clone();
        interceptorPool = (byte[])other.interceptorPool.Clone();
        m_RefPool = (byte[])other.m_RefPool.Clone();
        m_AlgoPool = (byte[])other.m_AlgoPool.Clone();
        m_SetterPool = (byte[])other.m_SetterPool.Clone();
        m_ProxyPool = (byte[])other.m_ProxyPool.Clone();
    }

    public AwnAction ChangeTag()
    {
        return (AwnAction)PrinterTagMock.ReadChar(m_DefinitionPool, ExceptionPoolDef.VisitTag(4240));
    }

    public void PushTag(AwnAction action)
    {
        // The action is stored as a single character in its pool.
        PrinterTagMock.WriteChar((char)action, m_DefinitionPool);
    }

    public AwnDIQuality DIQuality
    {
        get => (AwnDIQuality)PrinterTagMock.ReadChar(_StructPool, ExceptionPoolDef.VisitTag(4254));
        set => PrinterTagMock.WriteChar((char)value, _StructPool);
    }

    public AwnDOQuality DOQuality
    {
        get => (AwnDOQuality)PrinterTagMock.ReadChar(paramsPool, ExceptionPoolDef.VisitTag(4266));
        set => PrinterTagMock.WriteChar((char)value, paramsPool);
    }


    public string License
    {
        get => PrinterTagMock.ReadString(m_RefPool);
        set => PrinterTagMock.WriteString(value, m_RefPool);
    }

    public int Priority
    {
        // Priority is kept as one character offset from '0'. For example, 3 is stored as '3' (code
        // 51) and read back as 51 - 48 = 3.
        get => PrinterTagMock.ReadChar(interceptorPool) - '0';
        set => PrinterTagMock.WriteChar((char)(value + '0'), interceptorPool);
    }

    public AwnRepeat Repeat
    {
        get => (AwnRepeat)PrinterTagMock.ReadChar(m_AlgoPool, ExceptionPoolDef.VisitTag(4266));
        set => PrinterTagMock.WriteChar((char)value, m_AlgoPool);
    }

    public DateTime RepeatSince
    {
        get => new AwnDateTime(m_ProxyPool).Time;
        // Replaces the array instead of filling it, which is why this field is not readonly. Later
        // loads read back the length of this new array.
        set => m_ProxyPool = new AwnDateTime(value).GetData();
    }

    public string UpdateComparator()
    {
        return PrinterTagMock.ReadString(m_SetterPool);
    }

    public void RegisterComparator(string comparator)
    {
        PrinterTagMock.WriteString(comparator, m_SetterPool);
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
        // Fields are read in this exact order: definition, interceptor, params, struct, ref, algo,
        // proxy, setter, value. It differs from the declaration order and must match the save
        // methods byte for byte, or every later field is shifted.
        if (stream.Read(m_DefinitionPool, 0, m_DefinitionPool.Length) != m_DefinitionPool.Length)
            return false;
        if (stream.Read(interceptorPool, 0, interceptorPool.Length) != interceptorPool.Length)
            return false;
        if (stream.Read(paramsPool, 0, paramsPool.Length) != paramsPool.Length)
            return false;
        if (stream.Read(_StructPool, 0, _StructPool.Length) != _StructPool.Length)
            return false;
        if (stream.Read(m_RefPool, 0, m_RefPool.Length) != m_RefPool.Length)
            return false;
        if (stream.Read(m_AlgoPool, 0, m_AlgoPool.Length) != m_AlgoPool.Length)
            return false;
        // Reads as many bytes as the current m_ProxyPool holds. That length comes from the last
        // RepeatSince assignment, not from the stream.
        if (stream.Read(m_ProxyPool, 0, m_ProxyPool.Length) != m_ProxyPool.Length)
            return false;
        if (stream.Read(m_SetterPool, 0, m_SetterPool.Length) != m_SetterPool.Length)
            return false;
        if (stream.Read(_ValuePool, 0, _ValuePool.Length) != _ValuePool.Length)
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
        if (await stream.ReadAsync(m_DefinitionPool, 0, m_DefinitionPool.Length, cancellationToken)
                .ConfigureAwait(false) !=
            m_DefinitionPool.Length)
            return false;
        if (await stream.ReadAsync(interceptorPool, 0, interceptorPool.Length, cancellationToken)
                .ConfigureAwait(false) !=
            interceptorPool.Length)
            return false;
        if (await stream.ReadAsync(paramsPool, 0, paramsPool.Length, cancellationToken).ConfigureAwait(false) !=
            paramsPool.Length)
            return false;
        if (await stream.ReadAsync(_StructPool, 0, _StructPool.Length, cancellationToken).ConfigureAwait(false) !=
            _StructPool.Length)
            return false;
        if (await stream.ReadAsync(m_RefPool, 0, m_RefPool.Length, cancellationToken).ConfigureAwait(false) !=
            m_RefPool.Length)
            return false;
        if (await stream.ReadAsync(m_AlgoPool, 0, m_AlgoPool.Length, cancellationToken).ConfigureAwait(false) !=
            m_AlgoPool.Length)
            return false;
        if (await stream.ReadAsync(m_ProxyPool, 0, m_ProxyPool.Length, cancellationToken).ConfigureAwait(false) !=
            m_ProxyPool.Length)
            return false;
        if (await stream.ReadAsync(m_SetterPool, 0, m_SetterPool.Length, cancellationToken)
                .ConfigureAwait(false) !=
            m_SetterPool.Length)
            return false;
        if (await stream.ReadAsync(_ValuePool, 0, _ValuePool.Length, cancellationToken).ConfigureAwait(false) !=
            _ValuePool.Length)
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
        stream.Write(m_DefinitionPool, 0, m_DefinitionPool.Length);
        stream.Write(interceptorPool, 0, interceptorPool.Length);
        stream.Write(paramsPool, 0, paramsPool.Length);
        stream.Write(_StructPool, 0, _StructPool.Length);
        stream.Write(m_RefPool, 0, m_RefPool.Length);
        stream.Write(m_AlgoPool, 0, m_AlgoPool.Length);
        stream.Write(m_ProxyPool, 0, m_ProxyPool.Length);
        stream.Write(m_SetterPool, 0, m_SetterPool.Length);
        stream.Write(_ValuePool, 0, _ValuePool.Length);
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
        await stream.WriteAsync(m_DefinitionPool, 0, m_DefinitionPool.Length, cancellationToken)
            .ConfigureAwait(false);
        await stream.WriteAsync(interceptorPool, 0, interceptorPool.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(paramsPool, 0, paramsPool.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(_StructPool, 0, _StructPool.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_RefPool, 0, m_RefPool.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_AlgoPool, 0, m_AlgoPool.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_ProxyPool, 0, m_ProxyPool.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(m_SetterPool, 0, m_SetterPool.Length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(_ValuePool, 0, _ValuePool.Length, cancellationToken).ConfigureAwait(false);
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
        switch (ChangeTag())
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
        object obj = Header;
        return (obj != null ? obj.ToString() : null) + ExceptionPoolDef.VisitTag(4388) + text;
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
