using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

namespace Lanlara.BelveLix
{
    class CombinedLanguageString
    {
        /// <summary>
        /// An empty message still gives one English block and returns an empty array.
        /// </summary>
        public static char[] Convert(string stringMessage)
        {
            //Разбиваем сообщение по пробелам на отдельные слова
            string[] words = stringMessage.Split(' ');
            //Для консолидации блоков текста, написанных на одном языке выстраиваем их в определенном порядке и  подготавливаем порядок вывода
            //Список блоков, написанных на одном языке
            List<LocalizedString> list = new List<LocalizedString>();
            // The first word always sets this block's language, because CheckLanguage never
            // returns Unknown.
            LocalizedString localized = new LocalizedString(LocalizedString.LocalizedLanguage.Unknown);
            foreach (string word in words)
            {
                //в блоке собираем слова с одниковым языком
                LocalizedString.LocalizedLanguage currentLanguage = CheckLanguage(word);
                // A change of language closes the current block and starts a new one. Consecutive
                // words of one language share a block.
                if (currentLanguage != localized.Language)
                {
                    //если язык не определен, необходимо брать последний, даже если он и не совпадает
                    if (currentLanguage != LocalizedString.LocalizedLanguage.Unknown ||
                        localized.Language == LocalizedString.LocalizedLanguage.Unknown)
                    {
                        //задан язык или еще не определен
                        if (localized.Language == LocalizedString.LocalizedLanguage.Unknown)
                        {
                            //первый пробег
                            localized.Language = currentLanguage;
                        }
                        else
                        {
                            //если в блоке, который уже жрать не может, добавляем в список
                            list.Add(localized);
                            //приступили к новому блоку с заданным языком
                            localized = new LocalizedString(currentLanguage);
                        }
                    }
                }
                //если не первое слово, пробелы тоже ставим
                if (localized.Length > 0) localized.AddChar(' ');
                //добавили слова
                localized.AddString(word);
            }
            //добавили последний блок
            list.Add(localized);

            //Сопоставляем массивы символов и отдаем их
            System.Collections.ArrayList generalArray = new System.Collections.ArrayList();
            // Blocks are joined with one space and keep their order. Only the characters inside
            // Arabic blocks are reversed.
            for (int i = 0; i < list.Count; i++)
            {
                generalArray.AddRange(list[i].GetChars());
                if (i < list.Count - 1) generalArray.Add(' ');
            }
            return (char[])generalArray.ToArray(typeof(char));
        }

        /// <summary>
        /// Any character above 0xFF marks the word as Arabic, even if it is from another script.
        /// Empty or Latin-1-only words count as English.
        /// </summary>
        public static LocalizedString.LocalizedLanguage CheckLanguage(string str)
        {
            char[] chars = str.ToCharArray();
            foreach (char ch in chars)
            {
                if ((int)ch > 0xFF)
                    return LocalizedString.LocalizedLanguage.Arabic;
            }
            return LocalizedString.LocalizedLanguage.English;
        }

    }
}
