/*
 * Combinable property flags: None is 0, exclusion from select 1, primary key 2.
 */
using System;

namespace SBO
{
  [Flags]
  public enum B1PropertyOptions
  {
    None,
    DoNotIncludeInSelect,
    PrimaryKey = 2
  }
}
