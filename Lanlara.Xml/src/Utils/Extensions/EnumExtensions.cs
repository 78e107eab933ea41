using System;
using System.ComponentModel;

namespace Lanlara.Utils.Extensions
{
  public static class EnumExtensions
  {
    /// <summary>
    /// Получить описание элемента перечисления
    /// </summary>
    /// <param name="en">Элемент перечисления</param>
    /// <returns>Текст атрибута Description или имя элемента, если атрибута нет</returns>
    public static string GetDescription(this Enum en)
    {
      Type type = en.GetType();

      // For a combined flag value, ToString gives "A, B", which matches no member, so the plain
      // text is returned.
      var memInfo = type.GetMember(en.ToString());

      if (memInfo.Length > 0)
      {
        var attrs = memInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false);
        if (attrs.Length > 0)
        {
          return ((DescriptionAttribute)attrs[0]).Description;
        }
      }
      return en.ToString();
    }
  }
}
