using System;
using System.Collections;
using System.Collections.Generic;
using PABCSystem;
using static CryptingCore2_implementation______.CryptingCore2_implementation______;

namespace CryptingCore2
{
	[CoreMarker]
	public class CryptingCore2
	{
		public static void LoadMessageToModule(byte[] d) // ЗАГРУЗИТЬ СООБЩЕНИЕ В МОДУЛЬ ШИФРОВАНИЯ
		{
			// A copy is kept, so later changes to the caller's array do not affect decoding.
			message=PABCSystem.PABCSystem.Copy(d);
		}
		
		public static void EraseAllEdits() // ОЧИСТИТЬ МЕСТА, В КОТОРЫЕ НУЖНО ЧТО-НИБУДЬ ВРУЧНУЮ ВСТАВИТЬ
		{
			edits.Clear();
		}

		public static string Uncipher(bool cancelPreviousUnciphering) // РАСШИФРОВАТЬ СООБЩЕНИЕ
		// cancelPreviousUnciphering - отменить действия предыдущего расшифрирования
		{
			// b is the byte offset and c the symbol index, which is also the character position in
			// the result and the key in edits.
			ulong b=0;
			if (cancelPreviousUnciphering) // если расшифрирование идёт не сначала
				alphabet=PABCSystem.PABCSystem.Copy(reservedAlphabet); // возвращение испорченных записей в алфавит
			else // расшифрирование сначала
				reservedAlphabet=PABCSystem.PABCSystem.Copy(alphabet); // сохранение алфавита
			var a=""; // расшифрированное сообщение
			int ch,
				c=0; // индекс кодового слова символа для исправления
			// A codeword is LENGTH_OF_SYMBOL/8 bytes, e.g. 1000 bits give 125 bytes. The 0 to 124
			// padding bytes from Cipher never make a full codeword, so the loop stops before them.
			while (b+(ulong)(LENGTH_OF_SYMBOL/8)<=(ulong)message.Length) // постепенное декодирование очередного символа, пока не закончится сообщение или не встретится кодовое слово, меньшее (LENGTH_OF_SYMBOL/8)
			{
				var d=new BitArray(PABCSystem_implementation______.PABCSystem_implementation______.SystemSlice(message,0,(int)b,(int)(b+(ulong)(LENGTH_OF_SYMBOL/8)))); // текущее кодовое слово символа
				if (edits.ContainsKey(c)) // с расчётом на алгоритмическое исправление одного вручную
					ch=avdict[edits[c]]; // вставка исправленного символа
				else // без исправления
					ch=theSamestLiter(d); // алгоритмическое расшифрирование
				// The alphabet entry is replaced by the received codeword, so the receiver follows
				// the sender's random bit flips. This is why a repeated decode must first restore
				// reservedAlphabet.
				alphabet[ch]=d; // исправление кодового слова в алфавите
				a+=revdict[ch].ToString(); // добавление в сообщение
				b+=(ulong)(LENGTH_OF_SYMBOL/8);
				c++;
			}
			return a;
		}

		/// <summary>
		/// An empty string yields only padding, which decodes back to an empty string.
		/// </summary>
		public static byte[] Cipher(string s) // ЗАЩИФРОВАТЬ СТРОКУ
		// s - защифруемая строка символов
		{
			byte[] result=null; // возвращаемое значение
			//--------------------------------------------
			var bits=new BitArray(LENGTH_OF_SYMBOL); // кодовое слово символа
			var rng_provider=new System.Security.Cryptography.RNGCryptoServiceProvider(); // криптографический генератор случайных чисел
			Array.Resize(ref randBytes,0);
			// Each character takes 2*MUTATIONS draws of 2 bytes, plus one draw for the padding
			// length. For example, MUTATIONS 24 and 10 characters need 962 bytes, and 1924 are
			// allocated.
			Array.Resize(ref randBytes,(2*MUTATIONS*s.Length+1)*4);
			rng_provider.GetBytes(randBytes); // генерация случайных байтов в []randBytes
			posRand=0; // указатель на randBytes
			// подготовить место для фрагментов, получающихся по созданному ключу
			var result_len=(s.Length*LENGTH_OF_SYMBOL/8+randomInteger(LENGTH_OF_SYMBOL/8));
			Array.Resize(ref result,result_len);
			// Every character must be in the dictionary, or the avdict lookup throws after earlier
			// characters have already mutated the alphabet.
			for (var i=0;i<s.Length;i++) // записи битов текстовых символов
			{
				// искомый символ s[i] -> avdict[s[i]] -> alphabet[] -> bits
				bits=alphabet[avdict[s[i]]];
				// запись символа i в [bytes (кодового фрагмента)]
				bits.CopyTo(result,i*LENGTH_OF_SYMBOL/8);
				// сделать случайные инверсии
				randmutations();
			}
			// случайные байты после кодовых слов
			rng_provider.GetBytes(result,s.Length*LENGTH_OF_SYMBOL/8,result.Length-s.Length*LENGTH_OF_SYMBOL/8);
			return result;
		}

		/// <summary>
		/// Writes the layout LoadAlphabet reads: alphabet length and bits per symbol as two ints,
		/// then each codeword's bytes in order. Only the file last loaded is rewritten; if it no
		/// longer exists, -1 is returned.
		/// </summary>
		public static int SaveAlphabet() // СОХРАНИТЬ АЛФАВИТ
		// поскольку расширение файлов не столь важно, то сохранять можно в любой папке
		{
			// сохранение данных алфавита
			BinaryFile f=default(BinaryFile);
			PABCSystem.PABCSystem.BinaryFileInit(ref f);
			if (PABCSystem.PABCSystem.FileExists(fileName)) // если файл существует
			{
				PABCSystem.PABCSystem.Rewrite(f,fileName);
				PABCSystem.PABCSystem.Write(f,new object[]{LENGTH_OF_ALPHABET,LENGTH_OF_SYMBOL});
				//--------------------------
				var writebyte=new byte[LENGTH_OF_ALPHABET*LENGTH_OF_SYMBOL/8];
				for (var i=0;i<alphabet.Length;i++)
				{
					alphabet[i].CopyTo(writebyte,i*LENGTH_OF_SYMBOL/8);
				}
				//--------------------------
				for (var i=0;i<writebyte.Length;i++)
				{
					PABCSystem.PABCSystem.Write(f,new object[]{writebyte[i]});
				}
				PABCSystem.PABCSystem.Close(f);
				return 0;
			}
			else // если файл не существует
				return -1;
		}
		
		public static int LoadAlphabet(string name) // ЗАГРУЗИТЬ АЛФАВИТ
		// name - файл, содержащий алфавит
		{
			// в процедуре происходит полная подготовка к расшифрированию символов
			// поскольку расширение файлов не столь важно, то загружать можно из любой папки
			int result;
			// загрузка алфавита
			BinaryFile f=default(BinaryFile);
			PABCSystem.PABCSystem.BinaryFileInit(ref f);
			if (PABCSystem.PABCSystem.FileExists(name)) // если файл существует
			{
				// запомнить имя файла
				fileName=name;
				// настроить BinaryFile
				PABCSystem.PABCSystem.Assign(f,fileName);
				PABCSystem.PABCSystem.Reset(f);
				// получить длину алфавита и длину кодового слова одного символа
				var importedSymbols=(int)PABCSystem.PABCSystem.BinaryFileRead(ref f,typeof(int));
				var importedSymbolLength=(int)PABCSystem.PABCSystem.BinaryFileRead(ref f,typeof(int));
				// задать размеры
				LENGTH_OF_ALPHABET=importedSymbols;
				MUTATIONS=LENGTH_OF_ALPHABET/7;
				LENGTH_OF_SYMBOL=importedSymbolLength;
				// Divided only after LENGTH_OF_SYMBOL has taken the bit count; from here on it is
				// bytes per codeword.
				importedSymbolLength/=8;
				// получить алфавит
				byte[][] X=null;
				// задание длины массива []Х
				Array.Resize(ref X,importedSymbols);
				for (var i=0;i<importedSymbols;i++)
				{
					Array.Resize(ref X[i],importedSymbolLength);
				}
				Array.Resize(ref alphabet,0);
				Array.Resize(ref alphabet,importedSymbols);
				// заполнение []Х байтами из файла
				for (var i=0;i<importedSymbols;i++)
					for (var j=0;j<importedSymbolLength;j++)
					{
						X[i][j]=(byte)PABCSystem.PABCSystem.BinaryFileRead(ref f,typeof(byte));
					}
				// переписать []Х в []alphabet
				for (var i=0;i<importedSymbols;i++)
				{
					// преобразуем []X в BitArray
					alphabet[i]=new BitArray(X[i]);
				}
				PABCSystem.PABCSystem.Close(f);
				// подготовка к расшифрированию кодовых слов символов
				fileName=name;
				result=0;
				// This snapshot lets Uncipher(true) work even before any Uncipher(false) has run.
				reservedAlphabet=PABCSystem.PABCSystem.Copy(alphabet); // сохранение алфавита
			}
			else // если файл не существует
				result=-1;
			return result;
		}
		
		public static int LoadDict(string fileName) // ЗАГРУЗИТЬ СЛОВАРЬ
		{
			// загрузка словаря
			PABCSystem.Text file=default(PABCSystem.Text);
			PABCSystem.PABCSystem.TextFileInit(ref file);
			char x='\0';
			int i=0; // ассоциативное значение. Значения будут по парочке
			if (PABCSystem.PABCSystem.FileExists(fileName)) // если файл с указанным именем существует
			{
				PABCSystem.PABCSystem.Reset(file,fileName);
				avdict.Clear();
				revdict.Clear();
				// Indices follow first appearance and duplicates are skipped; e.g. "abca" gives a
				// 0, b 1, c 2. Both peers need the same file, and the distinct character count
				// must match the alphabet length, because decoded indices are looked up in
				// revdict.
				while (!file.Eof()) // пока не конец файла
				{
					PABCSystem.PABCSystem.Read(file,ref x);
					if (!avdict.ContainsKey(x)) // по незарезервированному индексу
					{
						avdict.Add(x,i); // задание нового кода
						revdict.Add(i,x);
						i++;
					}
				}
				PABCSystem.PABCSystem.Close(file);
				return 0;
			}
			else // файл не существует
			{
				return -1;
			}
		}
		
		/// <summary>
		/// Edits are keyed by symbol index, and only dictionary letters are accepted.
		/// </summary>
		public static int AddEdit(int pos, char should_read_as) // ДОБАВИТЬ ИСПРАВЛЕНИЕ
		// pos - позиция неправильно прочитанного символа
		// should_read_as - то, в какой символ он должен был превратиться
		{
			// -1 - несовместимое значение
			// 0 - всё нормально
			// 1 - перезаписанная позиция
			if (avdict.ContainsKey(should_read_as))
			{
				if (edits.ContainsKey(pos)) // если в словаре была такая позиция
				{
					edits[pos]=should_read_as; // перезаписать
					return 1;
				}
				else // если в словаре такой позиции не было
				{
					edits.Add(pos,should_read_as); // добавить
					return 0;
				}
			}
			else // недопустимый символ!
				return -1;
		}
	}

	public class CoreMarkerAttribute : System.Attribute
	{
	}
}
