using System;
using System.Collections.Generic;
using System.IO;
using CyneRa.PelleRio;
using PelleRio.Net.Items;
using PelleRio.Net.Visitors;
using CyneRa.Maps;
using PelleRio.Net;

namespace PelleRio.Net.Lists
{
  /// <summary>
  /// Exporter Specification List
  /// </summary>
  internal sealed partial class ExporterSpecificationList : AwnObject, TaskCustomer
  {
    #region Items

    private readonly byte[] m_Configuration;
    private readonly byte[] m_Consumer;
    private readonly byte[] m_Info;
    private readonly byte[] _Proc;
    private readonly byte[] mappingPage;
    private readonly byte[] _PagePage;
    private readonly byte[] customerPage;
    private readonly byte[] _ModelPage;

    public AwnAction RevertCustomer()
    {
      return (AwnAction) DescriptorTemplateVisitor.ReadChar(m_Configuration);
    }

    public void DefineModel(AwnAction value)
    {
      DescriptorTemplateVisitor.WriteChar((char)value, m_Configuration);
    }

    private byte[] exceptionPage;
    
    public AwnDIQuality DIQuality
    {
      get => (AwnDIQuality)DescriptorTemplateVisitor.ReadChar(m_Info);

      set => DescriptorTemplateVisitor.WriteChar((char)value, m_Info);
    }

    public AwnDOQuality DOQuality
    {
      get => (AwnDOQuality)DescriptorTemplateVisitor.ReadChar(_Proc);

      set => DescriptorTemplateVisitor.WriteChar((char)value, _Proc);
    }

    public string License
    {
      get => DescriptorTemplateVisitor.ReadString(_PagePage);

      set => DescriptorTemplateVisitor.WriteString(value, _PagePage);
    }

    public int Priority
    {
      // Priority is stored as a single character offset by 48, so a value of 3 is kept as
      // character 51 and read back as 51 - 48 = 3. Only values whose sum with 48 fits in a char
      // survive the round trip.
      get => DescriptorTemplateVisitor.ReadChar(mappingPage) - 48;

      set => DescriptorTemplateVisitor.WriteChar((char)(48 +value), mappingPage);
    }

    public AwnRepeat Repeat
    {
      get => (AwnRepeat)DescriptorTemplateVisitor.ReadChar(customerPage);

      set => DescriptorTemplateVisitor.WriteChar((char)value, customerPage);
    }

    public DateTime RepeatSince
    {
      get => new AwnDateTime(exceptionPage).Time;

      // The setter assigns a new buffer instead of writing into the old one.
      set => exceptionPage = (new AwnDateTime(value)).GetData();
    }

    public string TestModel() => DescriptorTemplateVisitor.ReadString(_ModelPage);


    public void MoveModel(string value) => DescriptorTemplateVisitor.WriteString(value, _ModelPage);

    #endregion Items


    #region Abstract Implementation

    public override object Clone() => new ExporterSpecificationList(this);

    /// <summary>
    /// Fields are read in a fixed wire order that differs from declaration order. This order must
    /// match SaveToStream exactly, or every later field shifts.
    /// </summary>
    public override bool LoadFromStream(Stream Stream, bool FullMode)
    {
      // The header is present only in full mode. If it fails to load, the body is not read at all.
      if (FullMode) { if (!Header.LoadFromStream(Stream)) return false; };

      // A single short Read counts as failure, even if more bytes would follow on another call.
      // The buffers keep whatever was read before the failure.
      if (Stream.Read(m_Configuration, 0, m_Configuration.Length) != m_Configuration.Length) return false;

      if (Stream.Read(mappingPage, 0, mappingPage.Length) != mappingPage.Length) return false;

      if (Stream.Read(_Proc, 0, _Proc.Length) != _Proc.Length) return false;

      if (Stream.Read(m_Info, 0, m_Info.Length) != m_Info.Length) return false;

      if (Stream.Read(_PagePage, 0, _PagePage.Length) != _PagePage.Length) return false;

      if (Stream.Read(customerPage, 0, customerPage.Length) != customerPage.Length) return false;

      // The read length comes from the current exceptionPage array. Setting RepeatSince replaces
      // that array, so its encoded length decides how many bytes are consumed here.
      if (Stream.Read(exceptionPage, 0, exceptionPage.Length) != exceptionPage.Length) return false;

      if (Stream.Read(_ModelPage, 0, _ModelPage.Length) != _ModelPage.Length) return false;

      if (Stream.Read(m_Consumer, 0, m_Consumer.Length) != m_Consumer.Length) return false;

      return true;
    }

    internal static bool AssetRef() => false;

    internal static bool ResetRef() => true;

    /// <summary>
    /// The write order mirrors LoadFromStream. Changing one without the other breaks saved data.
    /// </summary>
    public override void SaveToStream(Stream Stream, bool FullMode)
    {
      // Nothing reports a write failure; exceptions from the stream propagate to the caller.
      if (FullMode) Header.SaveToStream(Stream);
      Stream.Write(m_Configuration, 0, m_Configuration.Length);
      Stream.Write(mappingPage, 0, mappingPage.Length);
      Stream.Write(_Proc, 0, _Proc.Length);
      Stream.Write(m_Info, 0, m_Info.Length);
      Stream.Write(_PagePage, 0, _PagePage.Length);
      Stream.Write(customerPage, 0, customerPage.Length);
      Stream.Write(exceptionPage, 0, exceptionPage.Length);
      Stream.Write(_ModelPage, 0, _ModelPage.Length);
      Stream.Write(m_Consumer, 0, m_Consumer.Length);
    }

    /// <summary>
    /// Any action not listed, including undefined values, falls through to the default text.
    /// </summary>
    public override string ToString()
    {
      string extension;
      switch (RevertCustomer())
      {
        case AwnAction.Query: extension = ItemCollectionItem.ComputeCustomer(3092); break;
        case AwnAction.Query2: extension = ItemCollectionItem.ComputeCustomer(3106); break;
        case AwnAction.Login: extension = ItemCollectionItem.ComputeCustomer(3062); break;
        case AwnAction.Logoff: extension = ItemCollectionItem.ComputeCustomer(3076); break;
        case AwnAction.Announce: extension = ItemCollectionItem.ComputeCustomer(3042); break;
        default: extension = ItemCollectionItem.ComputeCustomer(3122); break;
      }
      // A null Header adds nothing to the concatenation, so the result starts with the separator
      // text.
      return (Header?.ToString() ?? null) + ItemCollectionItem.ComputeCustomer(3154) + extension;
    }

    #endregion Abstract Implementation

    #region Constructors

    public ExporterSpecificationList()
    {
      m_Configuration = new byte[CharFieldLength];
      m_Consumer = new byte[NameFieldLength];
      m_Info = new byte[CharFieldLength];
      _Proc = new byte[CharFieldLength];
      mappingPage = new byte[CharFieldLength];
      _PagePage = new byte[NameFieldLength];
      customerPage = new byte[CharFieldLength];
      _ModelPage = new byte[TextFieldLength];
      exceptionPage = new AwnDateTime(AwnDateTimeType.NotUsed).GetData();
    }

    private ExporterSpecificationList(ExporterSpecificationList other)
    {
      Header = other.Header;
      m_Configuration = (byte[])other.m_Configuration.Clone();
      m_Consumer = (byte[])other.m_Consumer.Clone();
      m_Info = (byte[])other.m_Info.Clone();
      _Proc = (byte[])other._Proc.Clone();
      mappingPage = (byte[])other.mappingPage.Clone();
      _PagePage = (byte[])other._PagePage.Clone();
      customerPage = (byte[])other.customerPage.Clone();
      _ModelPage = (byte[])other._ModelPage.Clone();
      exceptionPage = (byte[])other.exceptionPage.Clone();
    }

    static ExporterSpecificationList()
    {
      if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof(ExporterSpecificationList).Assembly.GetName().GetPublicKeyToken()), "mP") != "jF8GJ6cPtlZDXxQ/N4SDA8U9G5UdgZ5eZppRQwximVE=") { for (; true;) 
          ItemCollectionItem.ce4DmfsmSrOT856tDgfrkMb();
       }
    }
    
    #endregion Constructors
  }
  
}
