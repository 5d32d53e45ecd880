/*
 * Holds an exporter specification record as fixed-size byte buffers, with typed accessors that
 * decode and encode each buffer through DescriptorTemplateVisitor or AwnDateTime. LoadFromStream
 * fills the buffers in place, and SaveToStream writes them back in the same fixed order, each
 * optionally preceded by the header, so a record round-trips byte for byte. Clone gives a copy
 * with independent buffers, and ToString joins the header text to a label chosen by the action.
 */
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

    /// <summary>
    /// These buffers are readonly and are only overwritten in place. The lengths set in the
    /// constructor decide how many bytes load and save move for each field.
    /// </summary>
    private readonly byte[] m_Action;
    private readonly byte[] m_Reserved;
    private readonly byte[] m_DIQuality;
    private readonly byte[] m_DOQuality;
    private readonly byte[] m_Priority;
    private readonly byte[] m_License;
    private readonly byte[] m_Repeat;
    private readonly byte[] m_Label;

    public AwnAction GetAction()
    {
      return (AwnAction) DescriptorTemplateVisitor.ReadChar(m_Action);
    }

    public void SetAction(AwnAction value)
    {
      DescriptorTemplateVisitor.WriteChar((char)value, m_Action);
    }

    /// <summary>
    /// This field is not readonly because the RepeatSince setter swaps in a newly encoded array
    /// instead of writing into the old one.
    /// </summary>
    private byte[] m_RepeatSince;
    
    public AwnDIQuality DIQuality
    {
      get => (AwnDIQuality)DescriptorTemplateVisitor.ReadChar(m_DIQuality);

      set => DescriptorTemplateVisitor.WriteChar((char)value, m_DIQuality);
    }

    public AwnDOQuality DOQuality
    {
      get => (AwnDOQuality)DescriptorTemplateVisitor.ReadChar(m_DOQuality);

      set => DescriptorTemplateVisitor.WriteChar((char)value, m_DOQuality);
    }

    public string License
    {
      get => DescriptorTemplateVisitor.ReadString(m_License);

      set => DescriptorTemplateVisitor.WriteString(value, m_License);
    }

    public int Priority
    {
      // Priority is stored as one digit character, and 48 is the code of '0'. A stored '3' (51)
      // reads as 3, and setting 7 writes '7' (55).
      get => DescriptorTemplateVisitor.ReadChar(m_Priority) - 48;

      set => DescriptorTemplateVisitor.WriteChar((char)(48 +value), m_Priority);
    }

    public AwnRepeat Repeat
    {
      get => (AwnRepeat)DescriptorTemplateVisitor.ReadChar(m_Repeat);

      set => DescriptorTemplateVisitor.WriteChar((char)value, m_Repeat);
    }

    public DateTime RepeatSince
    {
      get => new AwnDateTime(m_RepeatSince).Time;

      // The encoded array replaces the buffer, so its length becomes the length that
      // LoadFromStream reads and SaveToStream writes.
      set => m_RepeatSince = (new AwnDateTime(value)).GetData();
    }

    public string GetLabel() => DescriptorTemplateVisitor.ReadString(m_Label);


    public void SetLabel(string value) => DescriptorTemplateVisitor.WriteString(value, m_Label);

    #endregion Items


    #region Abstract Implementation

    public override object Clone() => new ExporterSpecificationList(this);

    public override bool LoadFromStream(Stream stream, bool loadHeader)
    {
      // The header is read before any field. If that read fails, loading stops with false and no
      // field buffer is touched.
      if (loadHeader) { if (!Header.LoadFromStream(stream)) return false; };

      // Fields are read as Action, Priority, DOQuality, DIQuality, License, Repeat, RepeatSince,
      // Label, Reserved, which is not the declaration order. SaveToStream must use this same
      // order. A short read returns false, but the buffers read before it keep their new bytes.
      if (stream.Read(m_Action, 0, m_Action.Length) != m_Action.Length) return false;

      if (stream.Read(m_Priority, 0, m_Priority.Length) != m_Priority.Length) return false;

      if (stream.Read(m_DOQuality, 0, m_DOQuality.Length) != m_DOQuality.Length) return false;

      if (stream.Read(m_DIQuality, 0, m_DIQuality.Length) != m_DIQuality.Length) return false;

      if (stream.Read(m_License, 0, m_License.Length) != m_License.Length) return false;

      if (stream.Read(m_Repeat, 0, m_Repeat.Length) != m_Repeat.Length) return false;

      // The read length comes from the current m_RepeatSince array. Setting RepeatSince replaces
      // that array, so its encoded length decides how many bytes are consumed here.
      if (stream.Read(m_RepeatSince, 0, m_RepeatSince.Length) != m_RepeatSince.Length) return false;

      if (stream.Read(m_Label, 0, m_Label.Length) != m_Label.Length) return false;

      if (stream.Read(m_Reserved, 0, m_Reserved.Length) != m_Reserved.Length) return false;

      return true;
    }

    /// <summary>
    /// Both helpers return fixed constants and read no instance state.
    /// </summary>
    internal static bool AssetRef() => false;

    internal static bool ResetRef() => true;

    public override void SaveToStream(Stream stream, bool saveHeader)
    {
      if (saveHeader) Header.SaveToStream(stream);
      // Matches the read order in LoadFromStream field for field, so a saved record loads back
      // unchanged.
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

    public override string ToString()
    {
      string text;
      // Each listed action picks its own text from ComputeCustomer, and any other action value
      // falls to the default text.
      switch (GetAction())
      {
        case AwnAction.Query: text = ItemCollectionItem.ComputeCustomer(3092); break;
        case AwnAction.Query2: text = ItemCollectionItem.ComputeCustomer(3106); break;
        case AwnAction.Login: text = ItemCollectionItem.ComputeCustomer(3062); break;
        case AwnAction.Logoff: text = ItemCollectionItem.ComputeCustomer(3076); break;
        case AwnAction.Announce: text = ItemCollectionItem.ComputeCustomer(3042); break;
        default: text = ItemCollectionItem.ComputeCustomer(3122); break;
      }
      // If Header is null, the null-conditional call yields null, and string concatenation turns
      // that into an empty prefix.
      return Header?.ToString() + ItemCollectionItem.ComputeCustomer(3154) + text;
    }

    #endregion Abstract Implementation

    #region Constructors

    public ExporterSpecificationList()
    {
      // Single-character fields, name-sized fields and the label get different base-class lengths.
      // RepeatSince starts as the encoded NotUsed value.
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

    private ExporterSpecificationList(ExporterSpecificationList other)
    {
      // Header is assigned directly, while every byte buffer is cloned, so writing through the
      // copy's accessors leaves the original's bytes unchanged.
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

    static ExporterSpecificationList()
    {
      // Compares a value derived from the assembly's public key token with a fixed string. On a
      // mismatch, it calls a method in an endless loop, so type initialization never completes.
      if (ItemCollectionItem.RemoveCustomer(Convert.ToBase64String(typeof(ExporterSpecificationList).Assembly.GetName().GetPublicKeyToken()), "mP") != "jF8GJ6cPtlZDXxQ/N4SDA8U9G5UdgZ5eZppRQwximVE=") { for (; true;) 
          ItemCollectionItem.ce4DmfsmSrOT856tDgfrkMb();
       }
    }
    
    #endregion Constructors
  }
  
}
