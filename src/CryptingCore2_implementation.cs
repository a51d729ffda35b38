using System;
using System.Collections;
using System.Collections.Generic;
using PABCSystem;

namespace CryptingCore2_implementation______
{
	[StateMarker]
	public class CryptingCore2_implementation______ 
	{
		public static BitArray[] alphabet; // алфавит в виде битов
		public static BitArray[] reservedAlphabet; // алфавит, кт нельзя забывать
		public static Dictionary<char, int> avdict=new Dictionary<char, int>(); // словарь "по алфавиту"
		public static Dictionary<int, char> revdict=new Dictionary<int, char>(); // словарь "по путям"
		public static string fileName=""; // имя файла алфавита
		public static int LENGTH_OF_SYMBOL=1000; // длина кода одного символа
		public static int LENGTH_OF_ALPHABET=168; // длина алфавита
		/// <summary>
		/// Starts at 1000/7 = 142 until LoadAlphabet replaces it with the alphabet length divided
		/// by 7.
		/// </summary>
		public static int MUTATIONS=LENGTH_OF_SYMBOL/7; // количество инверсий после шифрования символа
		public static Dictionary<int, char> edits=new Dictionary<int, char>(); // места, исправленные вручную
		public static byte[] message; // сообщение
		public static byte[] randBytes; // случайный набор байтов, по которому получаются кодовые слова
		public static int posRand=0; // позиция чтения в randBytes

		/// <summary>
		/// Returns the entry agreeing with the codeword in the most bits. The cost is alphabet
		/// length times LENGTH_OF_SYMBOL bit comparisons, e.g. 168,000 per symbol.
		/// </summary>
		public static int theSamestLiter(BitArray symbol)
		{
			var theSamestCounts=new uint[LENGTH_OF_ALPHABET];
			for (var i=0;i<LENGTH_OF_ALPHABET;i++)
			{
				for (var j=0;j<LENGTH_OF_SYMBOL;j++)
				{
					if (symbol.Get(j) == alphabet[i].Get(j))
						theSamestCounts[i]++;
				}
			}
			return PABCSystem_implementation______.PABCSystem_implementation______.IndexMax<uint>(theSamestCounts,0);
		}
		
		public static int randomInteger(int upperBound)
		// формирование случайного числа в диапазоне 0..верх-1
		{
			// Two bytes read big-endian give 0..65535, reduced modulo upperBound; e.g. 0x01,0x02
			// is 258, and 258 % 125 = 8. The caller must size randBytes for every draw.
			var result=((randBytes[posRand]<<8) + randBytes[posRand+1]) % upperBound;
			posRand+=2;
			return result;
		}
		
		public static void randmutations() // применить MUTATIONS случайных (по алфавиту и коду) замен (меняем бит на противоположный)
		{
			int Y; // номер символа алфавита
			int X; // номер бита в кодовом слове
			// The same bit can be picked twice and cancel a flip, so at most MUTATIONS bits
			// change.
			for (var i=1;i<=MUTATIONS;i++)
			{
				Y=randomInteger(LENGTH_OF_ALPHABET);
				X=randomInteger(LENGTH_OF_SYMBOL);
				// инвертируем бит в алфавите
				alphabet[Y][X]=!alphabet[Y][X];
			}
		}
	}

	public class StateMarkerAttribute : System.Attribute
	{
	}
}
