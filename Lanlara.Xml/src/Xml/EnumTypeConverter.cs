using System;
using System.Reflection;
using System.ComponentModel;
using System.Globalization;

namespace Lanlara.Xml
{
  /// <summary>
  /// Преобразователь значений для перечислений
  /// </summary>
  public class EnumTypeConverter : EnumConverter
  {
    /// <summary>
    /// Тип перечисления, с которым должен работать преобразователь
    /// </summary>
    private readonly Type _enumType;
    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="type">Тип перечисления</param>
    public EnumTypeConverter(Type type)
      : base(type)
    {
      // The type is kept so that ConvertTo and ConvertFrom can look up the enum's fields and their
      // Description attributes.
      _enumType = type;
    }
    /// <summary>
    /// Возможность преобразования значения перечисления в строковый тип
    /// </summary>
    /// <param name="context">Контекст доступа к свойству</param>
    /// <param name="destType">Тип, в который надо преобразовать значение</param>
    /// <returns>true - данное значение перечисления можно преобразовать в строку</returns>
    public override bool CanConvertTo(ITypeDescriptorContext context,
                                   Type destType)
    {
      return destType == typeof(String);
    }
    /// <summary>
    /// Преобразовать значение перечисления в его строковый эквивалент
    /// </summary>
    /// <param name="context">Контекст доступа к свойству</param>
    /// <param name="culture">Языковые установки</param>
    /// <param name="value">Преобразуемое значение</param>
    /// <param name="destType">Тип, в который надо преобразовать значение</param>
    /// <returns>Строковое представление значения перечисления, подставляемое при чтении и записи XML-конфигурации</returns>
    public override object ConvertTo(ITypeDescriptorContext context,
                                   CultureInfo culture,
                                   object value,
                                   Type destType)
    {
      // Enum.GetName returns null for a value that matches no named member, so GetField then
      // fails; combined flag values have no single name either.
      FieldInfo fi = _enumType.GetField(Enum.GetName(_enumType, value));

      DescriptionAttribute dna =
        (DescriptionAttribute)Attribute.GetCustomAttribute(
            fi, typeof(DescriptionAttribute));

      // Members without a Description attribute are written by their plain name, so ConvertFrom
      // can still read them back through Enum.Parse.
      return (dna == null) ? value.ToString() : dna.Description;
    }

    /// <summary>
    /// Возможность преобразования строкового типа в значение перечисления
    /// </summary>
    /// <param name="context">Контекст доступа к свойству</param>
    /// <param name="srcType">Исходный тип</param>
    /// <returns>true - данную строку можно преобразовать в значение перечисления</returns>
    public override bool CanConvertFrom(ITypeDescriptorContext context,
                                    Type srcType)
    {
      return srcType == typeof(String);
    }
    /// <summary>
    /// Преобразовать строку в значение перечисления
    /// </summary>
    /// <param name="context">Контекст доступа к свойству</param>
    /// <param name="culture">Языковые установки</param>
    /// <param name="value">Строковый эквивалент значения перечисления</param>
    /// <returns>Значение перечисления, соответствующее указанной строке</returns>
    public override object ConvertFrom(ITypeDescriptorContext context,
                                   CultureInfo culture,
                                   object value)
    {
      // Descriptions are checked before names, so a description that equals another member's name
      // resolves to the member that carries the description.
      foreach (FieldInfo fi in _enumType.GetFields())
      {
        DescriptionAttribute dna =
          (DescriptionAttribute)Attribute.GetCustomAttribute(
              fi, typeof(DescriptionAttribute));

        // The comparison is exact and case-sensitive; value must be a string, otherwise the cast
        // throws.
        if ((dna != null) && ((string)value == dna.Description))
          return Enum.Parse(_enumType, fi.Name);
      }

      // Falls back to the member name, or to a numeric string; an unknown text makes Enum.Parse
      // throw.
      return Enum.Parse(_enumType, (string)value);
    }
  }
}
