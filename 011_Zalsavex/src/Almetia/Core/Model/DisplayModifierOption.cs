namespace Almetia.Core.Model
{
  public enum DisplayModifierOption
  {
    /// <summary>
    /// None is the default and forces neither state, unlike Disabled and Enabled.
    /// </summary>
    None = 0,
    /// <summary>
    /// Disabled affects the display modifier such that it should be disabled regardless of any of its defaults. ie no ao no matter what.
    /// </summary>
    Disabled,
    /// <summary>
    /// Enabled affects the display modifier such that it should be enable regardless of any of its defaults. ie ao on.
    /// </summary>
    Enabled
  }
}
