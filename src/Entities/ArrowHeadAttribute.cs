using System;

namespace Telrarex.Entities
{
  /// <summary>
  /// Атрибут, указывающий, что соответствующее поле представляет собой тип
  /// стрелки выноски и её параметры
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
  sealed class ArrowHeadAttribute : Attribute
  {
    private string _blockName;
    /// <summary>
    /// Applies when the attribute usage leaves ScaleFactor unset.
    /// </summary>
    private double _scaleFactor = 1.0;

    public ArrowHeadAttribute()
    {
    }

    /// <summary>
    /// Содержит имя предопределённого AutoCAD блока, реализующего заданный тип стрелки
    /// </summary>
    public string PredefinedBlockName
    {
      get { return this._blockName; }
      set { this._blockName = value; }
    }

    /// <summary>
    /// Содержит коэффициент масштабирования размера стрелки
    /// </summary>
    public double ScaleFactor
    {
      get { return this._scaleFactor; }
      set
      {
        // Zero, negative, NaN and values no larger than Double.Epsilon are silently ignored, so
        // the previous factor is kept.
        if (value > Double.Epsilon)
        {
          this._scaleFactor = value;
        }
      }
    }
  }
}
