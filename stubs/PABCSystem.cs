// ЗАГЛУШКА: небольшая рабочая замена библиотеки времени выполнения PascalABC.NET,
// которую не раздаёт ни один реестр пакетов. Здесь только те члены, что вызывает src/.
using System;
using System.Collections.Generic;
using System.IO;

namespace PABCSystem
{
	public class BinaryFile // двоичный файл
	{
		public string name; // имя файла
		public BinaryReader reader; // чтение после Reset
		public BinaryWriter writer; // запись после Rewrite
	}

	public class Text // текстовый файл
	{
		public StreamReader reader;

		public bool Eof() // все символы прочитаны
		{
			return reader.Peek() < 0;
		}
	}

	public static class PABCSystem
	{
		public static bool IsConsoleApplication;
		public static Dictionary<string, object> __CONFIG__=new Dictionary<string, object>();

		public static T[] Copy<T>(T[] a) // копия массива
		{
			return (T[])a.Clone();
		}

		public static bool FileExists(string name)
		{
			return File.Exists(name);
		}

		public static void BinaryFileInit(ref BinaryFile f)
		{
			f=new BinaryFile();
		}

		public static void Assign(BinaryFile f, string name)
		{
			f.name=name;
		}

		public static void Reset(BinaryFile f) // открыть для чтения
		{
			f.reader=new BinaryReader(File.OpenRead(f.name));
		}

		public static void Rewrite(BinaryFile f, string name) // открыть для записи заново
		{
			f.name=name;
			f.writer=new BinaryWriter(File.Create(name));
		}

		/// <summary>
		/// Any argument that is not int must be a boxed byte, or the cast throws, unlike
		/// PascalABC.NET, which also writes values of other types.
		/// </summary>
		public static void Write(BinaryFile f, params object[] a) // int - 4 байта, byte - 1 байт
		{
			foreach (var o in a)
			{
				if (o is int)
					f.writer.Write((int)o);
				else
					f.writer.Write((byte)o);
			}
		}

		public static object BinaryFileRead(ref BinaryFile f, Type t)
		{
			if (t == typeof(int))
				return f.reader.ReadInt32();
			return f.reader.ReadByte();
		}

		public static void Close(BinaryFile f)
		{
			if (f.reader != null)
				f.reader.Close();
			if (f.writer != null)
				f.writer.Close();
		}

		public static void TextFileInit(ref Text f)
		{
			f=new Text();
		}

		public static void Reset(Text f, string name) // открыть текст в UTF-8 для чтения
		{
			f.reader=new StreamReader(name, System.Text.Encoding.UTF8);
		}

		public static void Read(Text f, ref char x) // следующий символ, переводы строк тоже
		{
			x=(char)f.reader.Read();
		}

		public static void Close(Text f)
		{
			f.reader.Close();
		}
	}
}

namespace PABCSystem_implementation______
{
	public class PABCSystem_implementation______
	{
		public static int IndexMax<T>(T[] a, int start) where T : IComparable<T> // индекс первого наибольшего элемента начиная со start
		{
			var result=start;
			for (var i=start+1;i<a.Length;i++)
				if (a[i].CompareTo(a[result]) > 0)
					result=i;
			return result;
		}

		public static T[] SystemSlice<T>(T[] a, int situation, int from, int to) // срез from..to-1 (situation 0: заданы обе границы)
		{
			var result=new T[to-from];
			Array.Copy(a,from,result,0,to-from);
			return result;
		}

		public static void ah() // запуск модуля: в замене настраивать нечего
		{
		}
	}
}

namespace PABCExtensions_implementation______
{
	public class PABCExtensions_implementation______
	{
		public static void aj() // запуск модуля расширений: в замене настраивать нечего
		{
		}
	}
}
