using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CyneRa.PelleRio;
using CyneRa.PelleRio.Exceptions;
using PelleRio.Net.Polices;
using CyneRa.Collections;

namespace PelleRio.Net.Pools;

internal sealed partial class InfoTaskPool : AwnObject
{
    private const int _Info = 4006;
    private readonly byte[] consumer;
    private readonly byte[] identifier;
    private byte[] _Field;

    private byte[] Data
    {
        get => _Field;
        
        set
        {
            int extraType = value.Length > _Info ? _Info : value.Length;
            _Field = new byte[extraType];
            Array.Copy(value, _Field, extraType);
        }
    }

    #region Poki

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ManageDefinition(int e)
    {
        try
        {
            ListCallbackPolicy.WriteInt(e, consumer);
        }
        catch (AwnIllegalNumberException exception)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel(924) + exception.Message);
            Trace.Write(exception.StackTrace);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int PopDefinition()
    {
        try
        {
            return ListCallbackPolicy.ReadInt(consumer);
        }
        catch (Exception exception) when (exception is AwnIllegalNumberException || exception is FormatException || exception is OverflowException)
        {
            Trace.WriteLine(RegExceptionCollection.CustomizeModel(994) + exception.Message);
            Trace.Write(exception.StackTrace);
            // Negative, so LoadFromStream rejects a length it cannot read.
            return -1;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetDefinition(ExtraInfo e)
    {
        ListCallbackPolicy.WriteChar((char)e, identifier);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ExtraInfo CollectDefinition()
    {
        return (ExtraInfo)ListCallbackPolicy.ReadChar(identifier);
    }

    #endregion
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override object Clone()
    {
        return new InfoTaskPool(this);
    }

    /// <summary>False means Fail</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CountDefinition(Stream e)
    {
        long num = e.Length - e.Position;
        int num2 = num >= 4006 ? _Info : (int)num;
        byte[] field = new byte[num2];
        if (num2 > 0 && e.Read(field, 0, num2) != num2)
        {
            return false;
        }
        _Field = field;
        ResetDefinition((num2 == _Info) ? ExtraInfo.Normal : ExtraInfo.Low);
        ManageDefinition(num2);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task<bool> RateDefinition(Stream inputStream, CancellationToken cancellationToken)
    {
        long num = inputStream.Length - inputStream.Position;
        int count = num >= 4006 ? _Info : (int)num;
        byte[] field = new byte[count];
        if (count > 0 && await inputStream.ReadAsync(field, 0, count, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != count)
        {
            return false;
        }
        _Field = field;
        ResetDefinition((count == _Info) ? ExtraInfo.Normal : ExtraInfo.Low);
        ManageDefinition(count);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool LoadFromStream(Stream inputStream, bool loadHeader)
    {
        if (loadHeader && !Header.LoadFromStream(inputStream))
        {
            return false;
        }
        if (inputStream.Read(identifier, 0, identifier.Length) != identifier.Length)
        {
            return false;
        }
        if (inputStream.Read(consumer, 0, consumer.Length) != consumer.Length)
        {
            return false;
        }
        int length = PopDefinition();
        if (length < 0 || length > _Info)
        {
            return false;
        }
        if (_Field.Length != length)
        {
            _Field = new byte[length];
        }
        if (_Field.Length == 0)
        {
            return true;
        }
        int num = inputStream.Read(_Field, 0, _Field.Length);
        while (num != PopDefinition())
        {
            int num2 = inputStream.Read(_Field, num, PopDefinition() - num);
            if (num2 == 0)
            {
                return false;
            }
            num += num2;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task<bool> LoadFromStreamAsync(Stream inputStream, bool loadHeader)
    {
        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20.0));
        return await LoadFromStreamAsync(inputStream, loadHeader, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task<bool> LoadFromStreamAsync(Stream inputStream, bool loadHeader, CancellationToken cancellationToken)
    {
        if (loadHeader && !await Header.LoadFromStreamAsync(inputStream, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
        {
            return false;
        }
        if (await inputStream.ReadAsync(identifier, 0, identifier.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != identifier.Length)
        {
            return false;
        }
        if (await inputStream.ReadAsync(consumer, 0, consumer.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != consumer.Length)
        {
            return false;
        }
        int length = PopDefinition();
        if (length < 0 || length > _Info)
        {
            return false;
        }
        if (_Field.Length != length)
        {
            _Field = new byte[length];
        }
        if (_Field.Length == 0)
        {
            return true;
        }
        int num = await inputStream.ReadAsync(_Field, 0, _Field.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        while (num != PopDefinition())
        {
            int num2 = await inputStream.ReadAsync(_Field, num, PopDefinition() - num, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            if (num2 == 0)
            {
                return false;
            }
            num += num2;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisableDefinition(Stream e)
    {
        e.Write(_Field, 0, _Field.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public async Task DestroyDefinition(Stream outputStream)
    {
        await outputStream.WriteAsync(_Field, 0, _Field.Length).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SaveToStream(Stream outputStream, bool saveHeader)
    {
        if (saveHeader)
        {
            Header.SaveToStream(outputStream);
        }
        outputStream.Write(identifier, 0, identifier.Length);
        outputStream.Write(consumer, 0, consumer.Length);
        outputStream.Write(_Field, 0, _Field.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task SaveToStreamAsync(Stream outputStream, bool saveHeader)
    {
        using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(20.0));
        await SaveToStreamAsync(outputStream, saveHeader, cancellationTokenSource.Token).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override async Task SaveToStreamAsync(Stream outputStream, bool saveHeader, CancellationToken cancellationToken)
    {
        if (saveHeader)
        {
            await Header.SaveToStreamAsync(outputStream, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        await outputStream.WriteAsync(identifier, 0, identifier.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await outputStream.WriteAsync(consumer, 0, consumer.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        await outputStream.WriteAsync(_Field, 0, _Field.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override string ToString()
    {
        string text = Header.ToString();
        if (CollectDefinition() != ExtraInfo.Normal)
        {
            text += RegExceptionCollection.CustomizeModel(1086);
        }
        else
        {
            text += RegExceptionCollection.CustomizeModel(1064);
        }
        text = text + RegExceptionCollection.CustomizeModel(1106) + PopDefinition();
        return text;
    }
}
