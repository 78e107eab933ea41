using System.Collections.Generic;
using System;
using System.Collections;
using System.Linq;

namespace Lanlara.Xml
{
  /// <summary>
  /// Проверка коллекций.
  /// </summary>
  /// <typeparam name="Item">Тип элементов коллекции.</typeparam>
  public class CollectionTest<Item>
  {
    /// <summary>
    /// Делегат проверки элемента коллекции.
    /// </summary>
    /// <param name="o">Проверяемый элемент.</param>
    /// <returns>Истина - если элемент удовлетворяет проверке.</returns>
    public delegate bool TestDelegate(Item o);
    /// <summary>
    /// Ложь, если хотя бы один элемент коллекции не удовлетворяет условию проверки.
    /// </summary>
    /// <param name="list">Проверяемая коллекция.</param>
    /// <param name="condition">Делегат проверки элемента.</param>
    /// <returns>Истина, если все образцы элементов удовлетворяют вышеуказанному условию.</returns>
    public static bool ForAll(IEnumerable<Item> list, TestDelegate condition)
    {
      // An empty collection gives true. Checking stops at the first element that fails.
      foreach (Item o in list)
      {
        if (!condition(o))
          return false;
      }
      return true;
    }
  }

  /// <summary>
  /// Парные значения.
  /// </summary>
  /// <typeparam name="FirstType">Тип первого значения.</typeparam>
  /// <typeparam name="SecondType">Тип второго значения.</typeparam>
  [Serializable]
  public struct Pair<FirstType, SecondType>
  {
    /// <summary>
    /// Первое значение.
    /// </summary>
    public FirstType First;
    /// <summary>
    /// Второе значение.
    /// </summary>
    public SecondType Second;
    /// <summary>
    /// Создатель парочки.
    /// </summary>
    /// <param name="first">Первое значение.</param>
    /// <param name="second">Второе значение.</param>
    public Pair(FirstType first, SecondType second)
    {
      this.First = first;
      this.Second = second;
    }
  }

  /// <summary>
  /// Тройные значения.
  /// </summary>
  /// <typeparam name="FirstType">Тип первого значения.</typeparam>
  /// <typeparam name="SecondType">Тип второго значения.</typeparam>
  /// <typeparam name="ThirdType">Тип третьего значения.</typeparam>
  [Serializable]
  public struct Triplet<FirstType, SecondType, ThirdType>
  {
    /// <summary>
    /// Первое значение.
    /// </summary>
    public FirstType First;
    /// <summary>
    /// Второе значение.
    /// </summary>
    public SecondType Second;
    /// <summary>
    /// Третье значение.
    /// </summary>
    public ThirdType Third;
    /// <summary>
    /// Создатель тройки.
    /// </summary>
    /// <param name="first">Первое значение.</param>
    /// <param name="second">Второе значение.</param>
    /// <param name="third">Третье значение.</param>
    public Triplet(FirstType first, SecondType second, ThirdType third)
    {
      this.First = first;
      this.Second = second;
      this.Third = third;
    }
  }

  /// <summary>
  /// Сравнение массивов.
  /// </summary>
  public class ArrayCompare
  {
    public static bool Compare(byte[] a, byte[] b)
    {
      return a != null && b != null && System.Linq.Enumerable.SequenceEqual(a, b);
    }
  }

  /// <summary>
  /// Список элементов с быстрым поиском уникальных элементов.
  /// </summary>
  /// <typeparam name="T">Тип элемента списка.</typeparam>
  [Serializable]
  public class UniqueList<T> : List<T>
  {
    /// <summary>
    /// Хешированный список для ускорения поиска
    /// </summary>
    private readonly HashSet<T> itemsHash = new HashSet<T>();

    /// <summary>
    /// Конструктор уникального списка
    /// </summary>
    public UniqueList()
      : base()
    {
    }

    /// <summary>
    /// Конструктор уникального списка
    /// </summary>
    /// <param name="capacity">Количество элементов</param>
    public UniqueList(int capacity)
      : base(capacity)
    {
    }

    /// <summary>
    /// Конструктор уникального списка
    /// </summary>
    /// <param name="collection">Коллекция для преобразования в список</param>
    public UniqueList(IEnumerable<T> collection)
      : base()
    {
      // Calls the hiding AddRange, so duplicates in the source collection are dropped.
      this.AddRange(collection);
    }

    /// <summary>
    /// Добавление элемента списка
    /// </summary>
    /// <param name="val">Добавляемый элемент</param>
    public new void Add(T val)
    {
      if (!itemsHash.Contains(val))
      {
        base.Add(val);
        itemsHash.Add(val);
      }
    }

    /// <summary>
    /// Добавление коллекции в уникальный список
    /// </summary>
    /// <param name="collection">Добавляемая коллекция</param>
    public new void AddRange(IEnumerable<T> collection)
    {
      // An array argument is used as is; any other collection is copied into a new array.
      var items = collection as T[] ?? collection.ToArray();
      lock (items)
      {
        // Capacity is raised by the full input count even when duplicates are then skipped.
        this.Capacity += items.Length;
        for (int i = 0; i < items.Length; i++)
        {
          Add(items[i]);
        }
      }
    }

    /// <summary>
    /// Удаление элемента из списка
    /// </summary>
    /// <param name="val">Удаляемый элемент</param>
    public new void Remove(T val)
    {
      if (itemsHash.Contains(val))
      {
        // List.Remove removes the first equal item, which matches the hash because each value
        // appears only once.
        base.Remove(val);
        itemsHash.Remove(val);
      }
    }

    /// <summary>
    /// Удаление всех совпадающих элементов их списка
    /// </summary>
    /// <param name="match">Функция сравнения</param>
    /// <returns>Количество обработанных элементов</returns>
    public new int RemoveAll(Predicate<T> match)
    {
      // Items are removed one at a time through RemoveAt, so the hash stays in step; each removal
      // rescans from the start.
      int count = 0;
      int index = FindIndex(match);
      while (index >= 0)
      {
        // Uses the hiding RemoveAt, which also removes the item from the hash.
        RemoveAt(index);
        index = FindIndex(match);
        count++;
      }
      return count;
    }

    /// <summary>
    /// Удаление элемента по индексу
    /// </summary>
    /// <param name="index">Индекс удаляемого в списке элемента</param>
    public new void RemoveAt(int index)
    {
      var item = this[index];
      base.RemoveAt(index);
      itemsHash.Remove(item);
    }

    /// <summary>
    /// Удаление элементов с указанным индексом по указанное количество элементов
    /// </summary>
    /// <param name="index">Индекс удаляемого элемента</param>
    /// <param name="count">Количество удаляемых элементов</param>
    public new void RemoveRange(int index, int count)
    {
      // Removes at the same index count times, because the following items shift down after each
      // removal.
      for (int i = 0; i < count; i++)
      {
        RemoveAt(index);
      }
    }

    /// <summary>
    /// Очистка списка
    /// </summary>
    public new void Clear()
    {
      base.Clear();
      itemsHash.Clear();
    }

    /// <summary>
    /// Проверка принадлежности списку элемента
    /// </summary>
    /// <param name="val">Проверяемый элемент</param>
    /// <returns>Истина если это элемент входит в список</returns>
    public new bool Contains(T val)
    {
      return itemsHash.Contains(val);
    }

    /// <summary>
    /// Вставка элемента в список по указанному индексу
    /// </summary>
    /// <param name="index">Индекс, в который осуществляется вставка</param>
    /// <param name="val">Вставляемый элемент</param>
    public new void Insert(int index, T val)
    {
      // A duplicate is silently ignored rather than inserted.
      if (!itemsHash.Contains(val))
      {
        base.Insert(index, val);
        itemsHash.Add(val);
      }
    }
  }
}
