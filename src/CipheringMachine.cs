using System;
using System.Net.Sockets;
using System.IO;
using System.Windows.Forms;
using PABCSystem;
using CryptingCore2;

namespace CipheringMachine
{
	[FormMarker]
	public class CipheringMachine
	{
		public static int sendPort; // порт отправки
		//---------------------------------------
		public static int listenPort; // порт приёма
		
		// область универсальных для CM (ulcm) элементов
		public static Form mainform;
		public static RichTextBox mytextbox; // окно для ввода
		public static RichTextBox theirtextbox; // окно вывода
		public static Button sendbutton; // кнопка "Отправить"
		public static TextBox peerAddressTextBox; // поле ввода IP
		public static Button слушатьКнопка; // кнопка "СЛушать в Интернет"
		public static Label подпись; // "последнее сообщение собеседника: "
		public static Button кнопкаПлюс;
		public static Button кнопкаМинус;
		public static Label подписьВхода; // "Беседовать между собой могут..."
		public static Button кнопкаОткрытьСловарь; // открыть словарь
		public static Button кнопкаОткрытьАлфавит; // открыть алфавит
		//------------------------------------------
		// Диалоговые окна:
		public static OpenFileDialog диалоговоеАлфавита; // открыть файл алфавита
		public static OpenFileDialog диалоговоеСловаря; // открыть файл словаря
		//------------------------------------------
		public static TextBox correctingLetter; // поле для символа, которым исправляется символ по месту клика
		public static bool isRunning;
		public static bool isInitialized; // защищает от повторного запуска EnsureInitialized()

		[STAThread]
		public static void Main() // ТОЧКА ВХОДА
		{
			// InitializeComponents must come before ShowPolaritySelection, which sets properties
			// on every static control and blocks in Application.Run until the form closes.
			EnsureInitialized();
			InitializeComponents();
			ShowPolaritySelection();
		}

		public static void RunServer(System.Action<string> OnProcessCommand) // приём одного сообщения и передача его расшифровки в OnProcessCommand
		{
			ulong IncomeMessageLength; // Длина входящего сообщения
			//ЖДЁМ РУКОПОЖАТИЯ
			var listener=new System.Net.Sockets.TcpListener(System.Net.IPAddress.IPv6Any,listenPort);
			listener.Start();
			var client=listener.AcceptTcpClient();
			// Считывание потока
			var ns=client.GetStream();
			var sr=new BinaryReader(ns);
			IncomeMessageLength=(ulong)sr.ReadInt64();
			var s=sr.ReadBytes((int)IncomeMessageLength);
			CryptingCore2.CryptingCore2.LoadMessageToModule(s);
			// Manual edits refer to symbol positions of the previous message, so they are cleared
			// whenever a new message arrives.
			CryptingCore2.CryptingCore2.EraseAllEdits();

			if (sr != null)
				sr.Close();
			if (ns != null)
				ns.Close();
			if (client != null)
				client.Close();
			string str;
			try
			{
				// false snapshots the current alphabet into reservedAlphabet, so later manual
				// corrections replay from this state.
				str=CryptingCore2.CryptingCore2.Uncipher(false);
			}
			catch (System.Exception) // не загружены алфавит или словарь
			{
				str="[ИЗВИНИТЕ, ЧТО-ТО НЕ ТАК С АЛФАВИТОМ, СЛОВАРЁМ ИЛИ СООБЩЕНИЕМ]";
			}
			OnProcessCommand(str); // обработка принятого сообщения
			listener.Stop();
		}
		
		public static void ProcessCommand(string info) // вывод принятого сообщения
		{
			// полученная строка - в поле вывода (в потоке окна: сообщение приходит из потока приёма)
			theirtextbox.Invoke(new System.Action(()=>theirtextbox.Text=info));
		}
		
		public static void SendMessage(System.Object Sender, System.EventArgs Args)
		{
			// текст для отправки
			var txt="";
			// ввод текста в mytextbox
			txt=mytextbox.Text;
			// трюк, чтобы может было поймать исключение
			try
			{
				// Cipher flips bits in the shared alphabet, so every attempt changes the alphabet
				// even if the connection below then fails.
				byte[] data=CryptingCore2.CryptingCore2.Cipher(txt); // до соединения: если не зашифровать, собеседник не ждёт
				var client=new TcpClient(peerAddressTextBox.Text,sendPort);
				// BinaryWriter позволяет записывать данные в поток
				var ns=client.GetStream();
				var w=new BinaryWriter(ns);
				w.Write(data.LongLength);
				w.Write(data);
				w.Flush();
				if (ns!=null)
					ns.Close();
				if (client!=null)
					client.Close();
			}
			catch (System.Net.Sockets.SocketException)
			{
				// The SocketException clause has to precede the general one, or the compiler
				// rejects it.
				theirtextbox.Text="[ИЗВИНИТЕ, ЧТО-ТО НЕ ТАК СО СВЯЗЬЮ С СОБЕСЕДНИКОМ]";
			}
			catch (System.Exception) // символа нет в словаре, или не загружены алфавит или словарь
			{
				theirtextbox.Text="[ИЗВИНИТЕ, ЧТО-ТО НЕ ТАК С АЛФАВИТОМ, СЛОВАРЁМ ИЛИ СООБЩЕНИЕМ]";
			}
		}

		public static void StopProgram(Object Sender, System.EventArgs Args)
		{
			isRunning=false;
			// The return value is ignored; nothing is saved unless an alphabet file was loaded and
			// still exists.
			CryptingCore2.CryptingCore2.SaveAlphabet(); // сохранить изменённый алфавит
		}
		
		public static void ListenNow(Object Sender, System.EventArgs Args)
		{
			// Disabled so a second click cannot start another listener on the same port.
			слушатьКнопка.Enabled = false;
			var t=new System.Threading.Thread(ListenLoop);
			// A background thread does not keep the process alive after the form closes, even
			// while it is blocked waiting for a peer.
			t.IsBackground=true;
			t.Start();
		}
		
		public static void ListenLoop() // ПОТОК ПРИЁМА
		{
			while (true)
			{
				// The flag is seen only between messages, since AcceptTcpClient blocks until a
				// peer connects.
				if (!isRunning)
				{
					break;
				}
				RunServer(ProcessCommand);
			}
		}
		
		public static void Ports(Object Sender, System.EventArgs Args)
		{
			// спрятать и показать элементы
			if (Sender.GetHashCode()==кнопкаПлюс.GetHashCode()) // если первая кнопка
			{ // полярность +
				// Two instances talk only with opposite polarities: plus sends to 13999 and
				// listens on 14000, minus does the reverse.
				sendPort=13999;
				listenPort=14000;
			}
			else
			{ // полярность -
				sendPort=14000;
				listenPort=13999;
			}
			mytextbox.Visible=true; // окно набора
			theirtextbox.Visible=true; // окно вывода
			sendbutton.Visible=true; // кнопка "Отправить"
			peerAddressTextBox.Visible=true; // для набора IP
			слушатьКнопка.Visible=true; // для слушания
			подпись.Visible=true; // "последнее сообщение собеседника: "
			correctingLetter.Visible=true;
			//---------
			кнопкаОткрытьСловарь.Visible=true;
			кнопкаОткрытьАлфавит.Visible=true;
			//----------
			кнопкаПлюс.Visible=false;
			кнопкаМинус.Visible=false;
			подписьВхода.Visible=false; // "Беседовать между собой"
		}
		
		public static void openAlphabet(Object Sender, System.EventArgs Args)
		{
			диалоговоеАлфавита.ShowDialog();
			CryptingCore2.CryptingCore2.LoadAlphabet(диалоговоеАлфавита.FileName);
		}
		
		public static void openDictionary(Object Sender, System.EventArgs Args)
		{
			диалоговоеСловаря.ShowDialog();
			CryptingCore2.CryptingCore2.LoadDict(диалоговоеСловаря.FileName);
		}
		
		public static void tryToClick(Object Sender, System.Windows.Forms.MouseEventArgs Args) // ПОПЫТАТЬСЯ ВСТАВИТЬ ИСПРАВЛЕНИЕ
		{
			// определить место клика
			// вставить заметку
			if (correctingLetter.Text.Length>0) // если заметка не пустая
			{
				// The character index under the click equals the symbol index c in Uncipher,
				// because every decoded symbol is exactly one character.
				int pos=theirtextbox.GetCharIndexFromPosition(new System.Drawing.Point(Args.X,Args.Y));
				char letter=correctingLetter.Text[0]; // взять первый символ с заметки
				// A letter missing from the dictionary is rejected, but the message is still
				// deciphered again.
				CryptingCore2.CryptingCore2.AddEdit(pos,letter); // передать в модуль исправления
				try
				{
					// true restores the alphabet snapshot first, so the whole message is decoded
					// again with all edits applied.
					theirtextbox.Text=CryptingCore2.CryptingCore2.Uncipher(true); // расшифровать с исправлением вручную
				}
				catch (System.Exception) // не загружены алфавит или словарь, или сообщения ещё нет
				{
					theirtextbox.Text="[ИЗВИНИТЕ, ЧТО-ТО НЕ ТАК С АЛФАВИТОМ, СЛОВАРЁМ ИЛИ СООБЩЕНИЕМ]";
				}
			}
		}
		
		/// <summary>
		/// Hides the chat controls until Ports picks a polarity, then wires the handlers and runs
		/// the form. Handlers are added here, so a second call would fire each of them twice.
		/// </summary>
		public static void ShowPolaritySelection() // область кода главного вывода окна -------------------------------------------------
		{
			// убрать ненужные элементы в начале
			кнопкаОткрытьАлфавит.Visible=false;
			mytextbox.Visible=false;
			theirtextbox.Visible=false;
			sendbutton.Visible=false;
			correctingLetter.Visible=false;
			peerAddressTextBox.Visible=false;
			слушатьКнопка.Visible=false;
			подпись.Visible=false;
			//---------
			кнопкаОткрытьСловарь.Visible=false;
			//------
			подписьВхода.Text="Беседовать между собой могут только + и -.";
			подписьВхода.Left=300;
			подписьВхода.Top=12;
			подписьВхода.Width=300;
			подписьВхода.Parent=mainform;
			кнопкаПлюс.Text="Полярность \"+\"";
			кнопкаПлюс.Left=10;
			кнопкаПлюс.Top=50;
			кнопкаПлюс.Height=400;
			кнопкаПлюс.Width=400;
			кнопкаМинус.Text="Полярность \"-\"";
			кнопкаМинус.Left=450;
			кнопкаМинус.Top=50;
			кнопкаМинус.Height=400;
			кнопкаМинус.Width=400;
			кнопкаОткрытьСловарь.Left=650;
			кнопкаОткрытьСловарь.Height=20;
			кнопкаОткрытьАлфавит.Left=725;
			кнопкаОткрытьАлфавит.Height=20;
			кнопкаОткрытьСловарь.Text="Словарь";
			кнопкаОткрытьАлфавит.Text="Алфавит";
			кнопкаОткрытьСловарь.Parent=mainform;
			кнопкаОткрытьАлфавит.Parent=mainform;
			кнопкаПлюс.Parent=mainform;
			кнопкаМинус.Parent=mainform;
			correctingLetter.Top=450;
			correctingLetter.Left=600;
			correctingLetter.Parent=mainform;
			
			//-----------------------------
			// задание свойств элементов
			//-----------------------------
			подпись.Top=220;
			подпись.Width=100;
			подпись.Height=40;
			подпись.Text="последнее сообщение собеседника:";
			mainform.Text="Реликвия";
			sendbutton.Text = "Отправить!";
			mainform.Height=550;
			mainform.Width = 890;
			mytextbox.Height = 165;
			mytextbox.Width = 873;
			mytextbox.Top = 20;
			theirtextbox.Height = 165;
			theirtextbox.Width = 873;
			theirtextbox.Top = 260;
			sendbutton.Height=48;
			sendbutton.Width=78;
			sendbutton.Top=185;
			sendbutton.Left=630;
			peerAddressTextBox.Parent=mainform;
			подпись.Parent=mainform;
			peerAddressTextBox.Width=250;
			слушатьКнопка.Height=20;
			слушатьКнопка.Text="Слушать в Интернет!";
			слушатьКнопка.Width=150;
			слушатьКнопка.Left=500;
			слушатьКнопка.Parent=mainform;
			mytextbox.Parent=mainform;
			theirtextbox.Parent=mainform;
			sendbutton.Parent=mainform;
			
			// установка свойств (событий)
			sendbutton.Click+=SendMessage;
			слушатьКнопка.Click+=ListenNow;
			кнопкаОткрытьАлфавит.Click+=openAlphabet;
			кнопкаОткрытьСловарь.Click+=openDictionary;
			кнопкаПлюс.Click+=Ports;
			кнопкаМинус.Click+=Ports;
			// Closing the form stops the listening loop and saves the mutated alphabet.
			mainform.Closed+=StopProgram;
			theirtextbox.MouseClick+=tryToClick; // установка события для поиска и попытки исправить однобуквенную ошибку
			
			// Запустить форму
			Application.Run(mainform);
		}
		
		public static void EnsureInitialized()
		// ИНИЦИАЛИЗАЦИЯ СИСТЕМНЫХ МОДУЛЕЙ
		{
			if (!isInitialized)
			{
				// Set before the setup calls, so they run at most once per process.
				isInitialized=true;
				PABCSystem.PABCSystem.IsConsoleApplication = false;
				PABCSystem.PABCSystem.__CONFIG__.Add("locale","ru");
				PABCSystem.PABCSystem.__CONFIG__.Add("full_locale","ru-RU");
				PABCSystem_implementation______.PABCSystem_implementation______.ah();
				PABCExtensions_implementation______.PABCExtensions_implementation______.aj();
			}
		}
		
		public static void InitializeComponents()
		// создание элементов формы
		{
			mainform=new Form();
			mytextbox=new RichTextBox();
			theirtextbox=new RichTextBox();
			sendbutton=new Button();
			peerAddressTextBox=new TextBox();
			слушатьКнопка=new Button();
			подпись=new Label();
			кнопкаПлюс=new Button();
			кнопкаМинус=new Button();
			подписьВхода=new Label();
			//------
			кнопкаОткрытьСловарь=new Button();
			кнопкаОткрытьАлфавит=new Button();
			//-----
			диалоговоеАлфавита=new OpenFileDialog();
			диалоговоеСловаря=new OpenFileDialog();
			correctingLetter=new TextBox();
			// Must be true before ListenNow starts the loop, or the loop exits at once.
			isRunning=true;
		}
	}

	public class FormMarkerAttribute : System.Attribute
	{
	}
}
