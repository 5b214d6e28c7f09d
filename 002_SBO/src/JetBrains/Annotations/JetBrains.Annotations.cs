/*
 * Value and flag enums for annotations. Among the [Flags] enums, ImplicitUseKindFlags.Default is
 * Access | Assign | InstantiatedWithFixedConstructorSignature, which is 7, and
 * ImplicitUseTargetFlags.WithMembers is 3. CollectionAccessType.UpdatedContent, 6, contains the
 * ModifyExistingContent bit.
 */
using System;

namespace JetBrains.Annotations
{
  public enum AssertionConditionType
  {
    IS_TRUE = 0,
    IS_FALSE = 1,
    IS_NULL = 2,
    IS_NOT_NULL = 3
  }

  [Flags]
  public enum CollectionAccessType
  {
    None = 0,
    Read = 1,
    ModifyExistingContent = 2,
    UpdatedContent = 6
  }

  [Flags]
  public enum ImplicitUseKindFlags
  {
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8
  }

  [Flags]
  public enum ImplicitUseTargetFlags
  {
    Default = Itself,
    Itself = 1,
    Members = 2,
    WithMembers = Itself | Members
  }
}
