using System;

namespace QuaraTro.Annotations
{
  /// <summary>
  /// Marks the method that raises PropertyChanged; read only by code analysis.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method)]
  public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
  {
  }
}
