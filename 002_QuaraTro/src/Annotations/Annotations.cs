using System;

// ReSharper disable InconsistentNaming
namespace QuaraTro.Annotations
{
  // ReSharper disable UnusedMember.Global

  public enum AssertionConditionType
  {
    IS_TRUE = 0,
    IS_FALSE = 1,
    IS_NULL = 2,
    IS_NOT_NULL = 3
  }

  public enum InjectedLanguage
  {
    CSS, HTML, JAVASCRIPT, JSON, XML
  }

  /// <summary>
  /// UpdatedContent is 2 | 4 = 6, so it always includes ModifyExistingContent.
  /// </summary>
  [Flags]
  public enum CollectionAccessType
  {
    /// <summary>Method does not use or modify content of the collection.</summary>
    None = 0,

    /// <summary>Method only reads content of the collection but does not modify it.</summary>
    Read = 1,

    /// <summary>Method can change content of the collection but does not add new elements.</summary>
    ModifyExistingContent = 2,

    /// <summary>Method can add new elements to the collection.</summary>
    UpdatedContent = ModifyExistingContent | 4,
  }

  [Flags]
  public enum ImplicitUseTargetFlags
  {
    /// <summary>
    /// Default names Itself before it is declared, which an enum allows, so Default is 1.
    /// </summary>
    Default = Itself,

    Itself = 1,

    /// <summary>Members of entity marked with attribute are considered used.</summary>
    Members = 2,

    /// <summary> Inherited entities are considered used. </summary>
    WithInheritors = 4,

    /// <summary>Entity marked with attribute and all its members considered used.</summary>
    WithMembers = Itself | Members
  }

  [Flags]
  public enum ImplicitUseKindFlags
  {
    Access = 1,

    Assign = 2,

    InstantiatedWithFixedConstructorSignature = 4,

    InstantiatedNoFixedConstructorSignature = 8,

    /// <summary>
    /// Default is 1 | 2 | 4 = 7. It leaves out InstantiatedNoFixedConstructorSignature (8).
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature
  }
}
// ReSharper restore InconsistentNaming
