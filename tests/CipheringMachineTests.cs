/*
 * Tests drive the static ciphering machine and its crypting core through their shared static
 * state. They load temporary copies of the shipped alphabet and dictionary, cipher messages, and
 * run the main form with a callback on its Shown event. Some tests also pass ciphered bytes over
 * loopback TCP between a server thread and the form. Because that state is static, parallel runs
 * are disabled, and each test loads what it needs or clears it with LoadNothing.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Machine = CipheringMachine.CipheringMachine;
using Core = CryptingCore2.CryptingCore2;
using State = CryptingCore2_implementation______.CryptingCore2_implementation______;

// состояние программы статическое: тесты идут по одному
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class CipheringMachineTests
{
	/// <summary>
	/// Compared literally with theirtextbox, so it must match the program's text exactly;
	/// CipherError below works the same way.
	/// </summary>
	const string Error = "[ИЗВИНИТЕ, ЧТО-ТО НЕ ТАК СО СВЯЗЬЮ С СОБЕСЕДНИКОМ]";
	const string CipherError = "[ИЗВИНИТЕ, ЧТО-ТО НЕ ТАК С АЛФАВИТОМ, СЛОВАРЁМ ИЛИ СООБЩЕНИЕМ]";
	const string Message = "Привет, Alice! Как дела у Bob?";

	static string Shipped(string name) // копия поставляемого файла во временной папке
	{
		// The GUID prefix keeps copies from colliding, and closing the form writes the alphabet
		// back to this copy, never to the file under data.
		var copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + name);
		File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), copy);
		return copy;
	}

	static void LoadShipped()
	{
		Assert.Equal(0, Core.LoadAlphabet(Shipped("alphabet.bin")));
		Assert.Equal(0, Core.LoadDict(Shipped("dictionary.txt")));
	}

	static byte[] Bytes(BitArray word)
	{
		// With LENGTH_OF_SYMBOL 1000 this gives 125 bytes, the size of one codeword both in the
		// alphabet file and in ciphered data.
		var result = new byte[word.Length / 8];
		word.CopyTo(result, 0);
		return result;
	}

	static void LoadNothing() // как при запуске: алфавит, словарь и сообщение не загружены
	{
		State.alphabet = State.reservedAlphabet = null;
		State.message = null;
	}

	static string Receive(Func<bool> send) // приём, как в ListenLoop; send повторяется, пока собеседник не слушает
	{
		Exception error = null;
		// An exception on the server thread would otherwise be lost; it is kept and asserted null
		// after the thread ends.
		var server = new Thread(() => { try { Machine.RunServer(Machine.ProcessCommand); } catch (Exception x) { error = x; } });
		server.Start();
		// Up to 100 tries, 50 ms apart, about five seconds, while send returns false.
		for (var i = 0; i < 100 && !send(); i++)
			Thread.Sleep(50);
		while (!server.Join(50)) // окно выводит сообщение из потока приёма
			Application.DoEvents();
		Assert.Null(error);
		return Machine.theirtextbox.Text;
	}

	static Control[] ChatControls()
	{
		return new Control[] { Machine.mytextbox, Machine.theirtextbox, Machine.sendbutton, Machine.peerAddressTextBox,
			Machine.слушатьКнопка, Machine.подпись, Machine.correctingLetter, Machine.кнопкаОткрытьСловарь, Machine.кнопкаОткрытьАлфавит };
	}

	static void RunForm(Action onShown) // запуск, как в Main; onShown на показанной форме, затем окно закрывается
	{
		Exception error = null;
		Machine.EnsureInitialized();
		Machine.InitializeComponents();
		Machine.mainform.Shown += (s, e) =>
		{
			// The exception is caught inside the event handler and asserted after
			// ShowPolaritySelection returns, and Close runs even on failure so the form never
			// stays open.
			try { onShown(); } catch (Exception x) { error = x; }
			Machine.mainform.Close();
		};
		Machine.ShowPolaritySelection();
		Assert.Null(error);
	}

	[Fact]
	public void StartShowsOnlyThePolarityButtons()
	{
		RunForm(() =>
		{
			Assert.Equal("Реликвия", Machine.mainform.Text);
			Assert.True(Machine.кнопкаПлюс.Visible && Machine.кнопкаМинус.Visible);
			Assert.Equal("Полярность \"+\"", Machine.кнопкаПлюс.Text);
			Assert.Equal("Полярность \"-\"", Machine.кнопкаМинус.Text);
			Assert.All(ChatControls(), c => Assert.False(c.Visible));
		});
	}

	[Theory]
	[InlineData(true, 13999, 14000)]
	[InlineData(false, 14000, 13999)]
	public void PolaritySetsPortsAndShowsTheChat(bool plus, int send, int listen)
	{
		RunForm(() =>
		{
			(plus ? Machine.кнопкаПлюс : Machine.кнопкаМинус).PerformClick();
			Assert.Equal(send, Machine.sendPort);
			Assert.Equal(listen, Machine.listenPort);
			Assert.All(ChatControls(), c => Assert.True(c.Visible));
			Assert.False(Machine.кнопкаПлюс.Visible || Machine.кнопкаМинус.Visible);
		});
	}

	[Fact]
	public void AlphabetIsReadFromItsFile()
	{
		var file = Shipped("alphabet.bin");
		var bytes = File.ReadAllBytes(file);
		Assert.Equal(0, Core.LoadAlphabet(file));
		// The file holds 8 header bytes, then 168 codewords of 125 bytes each; codeword 167 starts
		// at 8 + 167 * 125 = 20883 and runs to the end.
		Assert.Equal(168, State.LENGTH_OF_ALPHABET);
		Assert.Equal(1000, State.LENGTH_OF_SYMBOL);
		Assert.Equal(168, State.alphabet.Length);
		Assert.Equal(bytes.Skip(8).Take(125), Bytes(State.alphabet[0]));
		Assert.Equal(bytes.Skip(8 + 167 * 125), Bytes(State.alphabet[167]));
		Assert.Equal(-1, Core.LoadAlphabet(file + ".нет"));
	}

	[Fact]
	public void DictionaryMapsEachDistinctCharacterBothWays()
	{
		var file = Shipped("dictionary.txt");
		// Every distinct character of the text, line breaks included, must get an index in avdict
		// and come back from revdict.
		var distinct = File.ReadAllText(file).Distinct().ToArray();
		Assert.Equal(0, Core.LoadDict(file));
		Assert.Equal(distinct.Length, State.avdict.Count);
		Assert.Equal(distinct.Length, State.revdict.Count);
		Assert.All(distinct, c => Assert.Equal(c, State.revdict[State.avdict[c]]));
		Assert.Equal(-1, Core.LoadDict(file + ".нет"));
	}

	[Fact]
	public void SentMessageIsReceivedAndShown()
	{
		LoadShipped();
		var data = Core.Cipher(Message);
		RunForm(() =>
		{
			Control.CheckForIllegalCrossThreadCalls = true; // поле вывода меняется только в потоке окна
			Machine.кнопкаПлюс.PerformClick();
			Machine.listenPort = Machine.sendPort; // собеседник слушает порт, на который мы отправляем
			Machine.peerAddressTextBox.Text = "localhost";
			Machine.mytextbox.Text = Message;
			Assert.Equal(Message, Receive(() =>
			{
				Machine.theirtextbox.Text = "";
				Machine.SendMessage(Machine.sendbutton, EventArgs.Empty);
				return Machine.theirtextbox.Text != Error; // пока сервер не слушает, отправка сообщает об ошибке
			}));
			LoadNothing(); // приём без алфавита не роняет программу
			// Without an alphabet the received bytes cannot be deciphered, and the window shows
			// CipherError.
			Assert.Equal(CipherError, Receive(() =>
			{
				try
				{
					// A raw peer sends an 8-byte length and then the ciphered bytes; while the
					// server is not yet listening the connection fails and Receive tries again.
					using (var peer = new TcpClient("localhost", Machine.listenPort))
					{
						var w = new BinaryWriter(peer.GetStream());
						w.Write(data.LongLength);
						w.Write(data);
					}
					return true;
				}
				catch (SocketException) { return false; }
			}));
		});
	}

	[Fact]
	public void SendingToNobodyShowsTheErrorText()
	{
		LoadShipped();
		Machine.InitializeComponents();
		// mytextbox is still empty here, and nothing listens on sendPort, so the send fails with
		// Error.
		Machine.Ports(Machine.кнопкаПлюс, EventArgs.Empty);
		Machine.peerAddressTextBox.Text = "localhost";
		Machine.SendMessage(Machine.sendbutton, EventArgs.Empty);
		Assert.Equal(Error, Machine.theirtextbox.Text);
		// Now a listener exists, so the next failure comes from the message, not from the
		// connection.
		var peer = new TcpListener(IPAddress.Loopback, Machine.sendPort);
		peer.Start();
		Machine.mytextbox.Text = "Цена: 5%"; // '%' нет в словаре
		Machine.SendMessage(Machine.sendbutton, EventArgs.Empty);
		Assert.Equal(CipherError, Machine.theirtextbox.Text);
		Assert.False(peer.Pending()); // собеседник не ждёт сообщения, которое не придёт
		peer.Stop();
	}

	[Fact]
	public void ClickWithALetterCorrectsThatCharacter()
	{
		LoadShipped();
		var data = Core.Cipher(Message);
		Core.LoadMessageToModule(data);
		Core.EraseAllEdits();
		RunForm(() =>
		{
			Machine.кнопкаПлюс.PerformClick();
			Machine.ProcessCommand(Core.Uncipher(false));
			// Character index 2 is the 'и' of "Привет"; clicking one pixel inside it selects that
			// character.
			var at = Machine.theirtextbox.GetPositionFromCharIndex(2);
			var click = new MouseEventArgs(MouseButtons.Left, 1, at.X + 1, at.Y + 1, 0);
			Machine.tryToClick(Machine.theirtextbox, click); // поле исправления пустое
			Assert.Equal(Message, Machine.theirtextbox.Text);
			Machine.correctingLetter.Text = "Ж";
			Machine.tryToClick(Machine.theirtextbox, click);
			Assert.Equal("ПрЖвет, Alice! Как дела у Bob?", Machine.theirtextbox.Text);
		});
		// AddEdit returns 1 for an accepted edit, and Uncipher(true) applies the stored edits; the
		// '€' edit below returns -1.
		Assert.Equal(1, Core.AddEdit(2, 'z'));
		Assert.Equal("Прzвет, Alice! Как дела у Bob?", Core.Uncipher(true));
		// Bytes 250 to 374 of the data are the received codeword at position 2.
		Assert.Equal(data.Skip(2 * 125).Take(125), Bytes(State.alphabet[State.avdict['z']])); // алфавит запоминает исправленное кодовое слово
		Assert.Equal(-1, Core.AddEdit(3, '€'));
		LoadNothing();
		RunForm(() =>
		{
			Machine.кнопкаПлюс.PerformClick();
			Machine.correctingLetter.Text = "Ж";
			// After LoadNothing a click anywhere with a correction letter shows CipherError.
			Machine.tryToClick(Machine.theirtextbox, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
			Assert.Equal(CipherError, Machine.theirtextbox.Text);
		});
	}

	[Fact]
	public void ClosingSavesTheChangedAlphabet()
	{
		LoadShipped();
		// LoadAlphabet remembers this path, and closing the form writes the alphabet back to it.
		var file = State.fileName;
		Core.Cipher(Message); // шифрование меняет алфавит
		var changed = State.alphabet.Select(Bytes).ToArray();
		Assert.NotEqual(File.ReadAllBytes(file).Skip(8), changed.SelectMany(b => b));
		// An empty callback just opens and closes the form, which triggers the save.
		RunForm(() => { });
		Assert.Equal(0, Core.LoadAlphabet(file));
		Assert.Equal(changed, State.alphabet.Select(Bytes).ToArray());
		File.Delete(file); // без файла алфавита ничего не пишется
		Machine.StopProgram(Machine.mainform, EventArgs.Empty);
		Assert.False(File.Exists(file));
	}

	[Fact]
	public void NearestCodewordIsChosenDespiteFlippedBits()
	{
		LoadShipped();
		var word = new BitArray(State.alphabet[77]);
		// Every fifth bit is flipped, 200 of the 1000, yet codeword 77 is still the nearest.
		for (var j = 0; j < State.LENGTH_OF_SYMBOL; j += 5)
			word[j] = !word[j];
		Assert.Equal(77, State.theSamestLiter(word));
	}

	[Fact]
	public void CipherGivesTheCodewordsThenFewerRandomBytesThanOne()
	{
		LoadShipped();
		var first = Bytes(State.alphabet[State.avdict[Message[0]]]);
		var data = Core.Cipher(Message);
		// The 30 characters give 3750 codeword bytes, then 0 to 124 random bytes, so the length
		// lies between 3750 and 3874.
		Assert.InRange(data.Length, Message.Length * 125, Message.Length * 125 + 124);
		Assert.Equal(first, data.Take(125));
	}
}
