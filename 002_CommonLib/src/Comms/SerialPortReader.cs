/*
 * Wraps a System.IO.Ports serial port: it holds the port settings, opens and closes the port,
 * reads incoming bytes in a chain of asynchronous reads and turns them into parsed messages raised
 * as events. Each read goes through AddDataPrimary, which publishes the raw data, then runs the
 * byte packet parser and the NMEA text parser until one succeeds and fixes the mode in
 * IsReadingByteMessage. Both parsers hand their messages to processBuffer, which raises
 * OnMessageReceived. Changing any port setting closes the port and reopens it if it was open, and
 * a timer started on open refreshes the list of port names every second. Writes are queued and
 * sent by background tasks, one drain at a time.
 */
#nullable enable
using CommonLib.Comms.GPSModels;
using CommonLib.Comms.NMEAMessages;
using CommonLib.HelperCode;
using NGettext.Wpf;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CommonLib.Comms
{
	/// <summary>
	/// Members run on the caller's thread, the port-poll timer thread, read callbacks and write
	/// tasks; the synchronisation in this class is the concurrent write queue and the lock around
	/// draining it.
	/// </summary>
	public class SerialPortReader: NotifyPropertyChanged
	{
		#region Event args

		/// <summary>
		/// Handlers receive the reader itself as sender; the two-argument form carries the raw
		/// bytes and their cleaned text for OnDataReceived.
		/// </summary>
		public delegate void NmeaEventHandler<TEventArgs>(SerialPortReader sender, TEventArgs e);
		public delegate void NmeaEventHandler<TEventArgs1, TEventArgs2>(SerialPortReader sender, TEventArgs1 e1, TEventArgs2 e2);

		public delegate void PortOpenedOrClosed_NMEAEventHandler(SerialPortReader sender, bool isOpen);
		public delegate void NoArgDelegate();


		/// <summary>
		/// Raised with true after a successful open, and with false only when ClosePort closes a
		/// port that was open; the constructor hooks it so bindings to IsOpen refresh.
		/// </summary>
		public event PortOpenedOrClosed_NMEAEventHandler? OnPortOpenedOrClosed;
		public event NmeaEventHandler<byte[], string>? OnDataReceived;
		public event NmeaEventHandler<ISerialMessage>? OnMessageReceived;
		public event NmeaEventHandler<string>? OnUnhandledDataReceived;
		public event NmeaEventHandler<string>? OnDataSent;
		/// <summary>
		/// Failures while applying settings, opening, reading, writing or closing are reported here
		/// rather than thrown, except when OpenPort is called with throwErrors.
		/// </summary>
		public event NmeaEventHandler<MessageBoxException>? Error;

		#endregion

		private string _selectedComPort = "";
		/// <summary>
		/// Choices offered for the matching Selected properties; the Selected setters themselves
		/// accept any value.
		/// </summary>
		public int[] ListOfDataBits { get; } = new int[] { 7, 8 };
		public Parity[] ListOfParitys { get; } = new Parity[] { Parity.Even, Parity.Mark, Parity.None, Parity.Odd, Parity.Space };
		public StopBits[] ListOfStopBits { get; } = new StopBits[] { StopBits.None, StopBits.One, StopBits.OnePointFive, StopBits.Two };
		public Handshake[] ListOfHandshakes { get; } = new Handshake[] { Handshake.None, Handshake.RequestToSend, Handshake.RequestToSendXOnXOff, Handshake.XOnXOff };

		public SerialPortReader()
		{
			BaudRates = new List<int> { 1200, 2400, 4800, 9600, 14400, 19200, 38400, 57600, 115200 };

			

			// updateListofPorts will call the notify property changed the first time only, because _listOfComPorts is null
			// we need the COM Ports populated if we are to select the first one & update summary string
			UpdateListofPorts();
			onPropertyChanged(nameof(SettingsSummary));

			// Force the IsOpen to be updated
			OnPortOpenedOrClosed += (SerialPortReader s, bool e) => { onPropertyChanged(nameof(IsOpen)); };
		}

		#region Properties

		/// <summary>
		/// Defaults give 115200 baud, 8 data bits, one stop bit and the zero enum values
		/// Parity.None and Handshake.None, so a fresh reader on COM3 summarises as
		/// "COM3,115200,8,N,1,N".
		/// </summary>
		private int _selectedBaudRate = 115200;
		private int _selectedDataBits = 8;
		private Parity _selectedParity;
		private StopBits _selectedStopBits = StopBits.One;
		private Handshake _selectedHandshake;
		/// <summary>
		/// Pending writes, drained by writeToPort; ClosePort swaps in an empty queue, so text
		/// queued before a close is never sent.
		/// </summary>
		private ConcurrentQueue<string> _textToWrite = new ConcurrentQueue<string>();

		/// <summary>
		/// Taken with Monitor.TryEnter so at most one writeToPort drains the queue at a time.
		/// </summary>
		private readonly object _lockObject = new object();

		#region Auto Data Type Detection

		/// <summary>
		/// Bytes and text left over from earlier reads, kept until a complete byte packet or NMEA
		/// line arrives; IsReadingByteMessage clears whichever one the chosen mode does not use.
		/// </summary>
		List<byte> _cachedByteData = new List<byte>();
		string _cachedChars = "";

		#endregion

		/// <summary>
		/// Only logged; the port stays open and reading continues.
		/// </summary>
		private void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			Telemetry.Error("Serial port error", ("Error", e.EventType));
		}

		private void comPortsSettingsChanged()
		{
			// The open state is read before ClosePort because ClosePort nulls the port, after
			// which IsOpen is false; a port that was closed stays closed after a settings change.
			bool isOpen = IsOpen;
			ClosePort();
			if (SelectedComPort != null && isOpen)
				OpenPort();
		}
		private void listOfComPortsPropertyChanged()
		{
			// Runs after a new port list is accepted. If the selected port vanished, choosing the
			// first one goes through SelectedComPort, which reopens the port when it was open; an
			// empty list closes the port.
			if (ListOfComPorts.Any())
			{
				if (!ListOfComPorts.Contains(SelectedComPort))
				{
					Telemetry.Info("Swapping com ports as the previously selected has vanished");
					SelectedComPort = ListOfComPorts.First();
				}
			}
			else 
				ClosePort();
		}

		public IList<string> ListOfComPorts
		{
			get => _listOfComPorts;
			set
			{
				// Only a list with different content is stored, so the once-per-second poll raises
				// no change notification and runs no port logic while the set of ports stays the
				// same.
				if (_listOfComPorts == null || !_listOfComPorts.SequenceEqual(value))
				{
					setValue(ref _listOfComPorts, value);
					listOfComPortsPropertyChanged();
				}
			}
		}

		private IList<string> _listOfComPorts;
		private bool? _isReadingByteMessage;
		/// <summary>
		/// Tri-state mode flag: null while the format is unknown, true once a byte packet parsed,
		/// false once an NMEA sentence parsed. Setting a new non-null value clears the cache of the
		/// other mode.
		/// </summary>
		public bool? IsReadingByteMessage
		{
			get => _isReadingByteMessage;
			set
			{
				if (setValue(ref _isReadingByteMessage, value) && value.HasValue)
				{
					if (value == true)
						_cachedChars = "";
					else
						_cachedByteData.Clear();
				}
			}
		}

		public List<int> BaudRates
		{
			get => _baudRates;
			set => setValue(ref _baudRates, value);
		}
		private List<int> _baudRates;

		public string SelectedComPort
		{
			get => _selectedComPort;
			set
			{
				// Each Selected setter also notifies SettingsSummary, and only when setValue
				// returns true does it close and reopen an open port so the new setting takes
				// effect.
				if (setValue(ref _selectedComPort, value, nameof(SelectedComPort), nameof(SettingsSummary)))
					comPortsSettingsChanged();
			}
		}

		public int SelectedBaudRate
		{
			get => _selectedBaudRate;
			set
			{
				if (setValue(ref _selectedBaudRate, value, nameof(SelectedBaudRate), nameof(SettingsSummary)))
					comPortsSettingsChanged();
			}
		}
		public int SelectedDataBits
		{
			get => _selectedDataBits;
			set
			{
				if (setValue(ref _selectedDataBits, value, nameof(SelectedDataBits), nameof(SettingsSummary)))
					comPortsSettingsChanged();
			}
		}
		public Parity SelectedParity
		{
			get => _selectedParity;
			set
			{
				if (setValue(ref _selectedParity, value, nameof(SelectedParity), nameof(SettingsSummary)))
					comPortsSettingsChanged();
			}
		}
		public StopBits SelectedStopBits
		{
			get => _selectedStopBits;
			set
			{
				if (setValue(ref _selectedStopBits, value, nameof(SelectedStopBits), nameof(SettingsSummary)))
					comPortsSettingsChanged();
			}
		}
		public Handshake SelectedHandshake
		{
			get => _selectedHandshake;
			set
			{
				if (setValue(ref _selectedHandshake, value, nameof(SelectedHandshake), nameof(SettingsSummary)))
					comPortsSettingsChanged();
			}
		}

		/// <summary>
		/// Builds port, baud, data bits, the first letter of the parity name, stop bits and
		/// handshake; for example Parity.Even, StopBits.OnePointFive and
		/// Handshake.RequestToSendXOnXOff at 9600 on COM1 give "COM1,9600,8,E,1.5,RTSXO".
		/// </summary>
		public string SettingsSummary
		{
			get
			{
				StringBuilder p = new StringBuilder();

				p.Append(SelectedComPort + ",");
				p.Append(SelectedBaudRate.ToString() + ",");
				p.Append(SelectedDataBits.ToString() + ",");
				p.Append($"{SelectedParity.ToString().Substring(0, 1)},");
				switch (SelectedStopBits)
				{
					case StopBits.None:
						p.Append("N,");
						break;
					case StopBits.One:
						p.Append("1,");
						break;
					case StopBits.OnePointFive:
						p.Append("1.5,");
						break;
					case StopBits.Two:
						p.Append("2,");
						break;
					default:
						p.Append(",");
						break;
				}
				switch (SelectedHandshake)
				{
					case Handshake.None:
						p.Append("N");
						break;
					case Handshake.RequestToSend:
						p.Append("RTS");
						break;
					case Handshake.RequestToSendXOnXOff:
						p.Append("RTSXO");
						break;
					case Handshake.XOnXOff:
						p.Append("XO");
						break;
					default:
						break;
				}
				return p.ToString();
			}
		}
		public bool IsOpen
		{
			get
			{
				// A null port, as after ClosePort or before the first OpenPort, counts as closed.
				return _serialPort?.IsOpen == true;
			}
		}

		/// <summary>
		/// Chooses how processBuffer delivers a batch: every message in arrival order, or only the
		/// newest of each message type per implement.
		/// </summary>
		public bool KeepAllData 
		{ 
			get => _keepAllData;
			set => setValue(ref _keepAllData, value);
		}
		#endregion
		
		bool _keepAllData;
		
		SerialPort? _serialPort;
		CancellationTokenSource? _listenForSerialDataCancellationToken;

		#region Methods

		/// <summary>
		/// While true, OpenPort returns at once, including the reopen done after a settings change.
		/// </summary>
		public bool ForceNotOpen { get; set; }

		/// <summary>
		/// A new SerialPort is built on each open from the Selected settings. A failure applying a
		/// setting is reported through Error, but the open is still attempted with what was
		/// applied. An empty SelectedComPort gives the name "----", which skips the open so only
		/// port polling starts. On success the read chain starts before OnPortOpenedOrClosed fires.
		/// On failure with throwErrors the exception propagates before Error is raised or ClosePort
		/// runs; otherwise Error is raised and ClosePort discards the port.
		/// </summary>
		public void OpenPort(bool throwErrors = false)
		{
			if (IsOpen || ForceNotOpen)
				return;

			_serialPort = new SerialPort
			{
				// There will be problems if these are super short and you plug in a s2 receiver that has no update rate set
				// 500 for testing
				WriteTimeout = 500,
				ReadTimeout = 500,
			};
			_serialPort.Encoding = Encoding.ASCII;
			_serialPort.ErrorReceived += serialPort_ErrorReceived;


			try
			{
				_serialPort.PortName = string.IsNullOrEmpty(SelectedComPort) ? "----" : SelectedComPort;
				_serialPort.BaudRate = SelectedBaudRate;

				_serialPort.DataBits = SelectedDataBits;
				_serialPort.Parity = SelectedParity;
				_serialPort.StopBits = SelectedStopBits;
				_serialPort.Handshake = SelectedHandshake;
			}
			catch (Exception e)
			{
				Telemetry.TrackException(e);
				Error?.Invoke(this, new MessageBoxException(Translation._("There was an error when attempting to apply port settings:{0}{0}{1}", Environment.NewLine, e.Message), e));
			}

			StartPollingForPortChanges();

			if (_serialPort.PortName != "----")
			{
				try
				{
					_serialPort.Open();
					listenForSerialData();
					OnPortOpenedOrClosed?.Invoke(this, true);
					// Finalization of the base stream is suppressed while the port is open;
					// ClosePort re-registers it before closing.
					GC.SuppressFinalize(_serialPort.BaseStream);
				} catch (Exception e)
				{
					Telemetry.TrackException(e, true);
					if (throwErrors == true)
						throw;
					Error?.Invoke(this, new MessageBoxException(Translation._( "There was an error opening the COM port.{1}Check the selected COM port is correct, it's physically connected and not in use by another program. {1}{1} This error may be appearing because Windows believes your GPS is actually a serial mouse. Go to the 'Settings > Advanced' configuration page and press the 'Disable serial mouse' button. {1}{1} Message: {0}", e.Message, Environment.NewLine), e));
					ClosePort();
				}
			}
		}

		/// <summary>
		/// Starts a chain of asynchronous reads: read issues BeginRead, and its callback hands the
		/// bytes to AddDataPrimary and calls read again, so one read is outstanding at a time. The
		/// port and buffer are captured locally, so a later OpenPort with a new port does not
		/// redirect this chain, and starting a new listener cancels the previous chain's token. The
		/// chain ends once the port is closed or the token is cancelled.
		/// </summary>
		private void listenForSerialData()
		{
			var buffer = new byte[_blockLimit];

			var port = _serialPort;

			_listenForSerialDataCancellationToken?.Cancel();
			var cancelationTokenSource  = _listenForSerialDataCancellationToken = new CancellationTokenSource();
			var cancelationToken = cancelationTokenSource.Token;

			void read()
			{
				if (port.IsOpen == false || cancelationToken.IsCancellationRequested == true)
					return;
				try
				{
					port.BaseStream.BeginRead(buffer, 0, buffer.Length, readDataAsyncCallback, null);
				}
				catch (Exception e)
				{
					Telemetry.TrackException(e);
					Error?.Invoke(this, new MessageBoxException(
						Translation._("There was an error when attempting to read data from the port.") + Environment.NewLine 
						+ Translation._("Check the selected COM port is correct, is physically connected, and is not being used by another program.") + Environment.NewLine + Environment.NewLine
						+ e.Message, e));
					return;
				}
			}
			void readDataAsyncCallback(IAsyncResult ar)
			{
				try
				{
					if (!port.IsOpen || cancelationToken.IsCancellationRequested == true)
						return;
					// EndRead gives the number of bytes actually read; only that prefix of the
					// buffer is copied out.
					var count = port.BaseStream.EndRead(ar);
					AddDataPrimary(buffer.AsSpan(0, count).ToArray());

					// A read that fills the whole buffer doubles the block size through 256, 512,
					// 1024, 2048 and 4096, where it stops; charBuffer grows with it so
					// AddDataPrimary can decode a full block.
					if (count == _blockLimit && _blockLimit < _blockLimitMax)
					{
						_blockLimit *= 2;
						Telemetry.Info("GPS Reader: Increased Block Size", ("New Size", _blockLimit.ToString()));
						buffer = new byte[_blockLimit];
						charBuffer = new char[_blockLimit];
					}
				}
				catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException || e is ObjectDisposedException)
				{
					// These errors are only logged and the chain still calls read, which ends it
					// if the port has closed; other exception types are not caught here.
					Telemetry.TrackException(e, true);
				}
				read();
			}

			Task.Run(() => { read(); }); // keep the async task off the main thread.
		}

		/// <summary>
		/// The field is nulled before closing, so IsOpen turns false at once and Write and the read
		/// callback see a closed port. Close and Dispose run on a background task, and the closed
		/// event fires only if the port was open. The caller is then held for 200 ms and the write
		/// queue is replaced, dropping unsent text. Any exception is reported through Error.
		/// </summary>
		public void ClosePort()
		{
			if (_serialPort == null)
				return;

			try
			{
				_serialPort.DtrEnable = false;
				_serialPort.RtsEnable = false;

				_serialPort.ErrorReceived -= serialPort_ErrorReceived;

				var tempSerialPort = _serialPort;
				_serialPort = null;

				if (tempSerialPort.IsOpen)
				{
					tempSerialPort.DiscardInBuffer();
					tempSerialPort.DiscardOutBuffer();

					// Stream may not need to be closed https://stackoverflow.com/questions/7011220/can-i-put-the-serial-port-into-a-using-block
					// This hopefully stops com ports being problematic
					GC.ReRegisterForFinalize(tempSerialPort.BaseStream);

					Task.Run(() => {
						tempSerialPort.Close();
						tempSerialPort.Dispose();
					});

					OnPortOpenedOrClosed?.Invoke(this, false);
				}
				System.Threading.Thread.Sleep(200);
				_textToWrite = new ConcurrentQueue<string>();
			}
			catch (Exception e)
			{
				Telemetry.TrackException(e);
				Error?.Invoke(this, new MessageBoxException(Translation._("Error when closing port: ") + e.Message, e));
			}
		}


		/// <summary>
		/// Is registered to timer queing in start method, tries to get new port every second on seperate thread. 
		/// </summary>
		Timer _portChangeTimer;
		/// <summary>
		/// Only one timer is created however often this is called. It calls UpdateListofPorts on a
		/// thread-pool thread every second, so the port-list setter and any port switching or
		/// closing it triggers run on that thread. OpenPort calls this on every open.
		/// </summary>
		public Timer StartPollingForPortChanges()
		{
			if (_portChangeTimer == null)
			{
				_portChangeTimer = new System.Threading.Timer((s) => UpdateListofPorts()); // Update each available port
				_portChangeTimer.Change(new TimeSpan(0, 0, 1), new TimeSpan(0, 0, 1)); // Trigger timer 1 second after this call and repeat
			}
			return _portChangeTimer;
		}
		/// <summary>
		/// Does nothing when no timer runs; a later StartPollingForPortChanges creates a new one.
		/// </summary>
		public void StopPollingForPortChanges()
		{
			if (_portChangeTimer != null)
			{
				_portChangeTimer.Dispose();
				_portChangeTimer = null;
			}
		}

		/// <summary>
		/// Text written while closed is dropped. Otherwise it is queued and a drain is started on
		/// the thread pool, so Write returns before the port is written, and concurrent calls keep
		/// queue order.
		/// </summary>
		public virtual void Write(string data)
		{
			if (!IsOpen) return;

			_textToWrite.Enqueue(data);
			Task.Run(() => { writeToPort(); });
		}
		private void writeToPort()
		{
			// A drain that cannot take the lock returns at once, leaving the queued text to the
			// drain that holds it.
			if (Monitor.TryEnter(_lockObject))
			{
				try
				{
					while (_textToWrite.TryDequeue(out string textToWrite))
					{
						// Items dequeued while the port is closed are discarded rather than kept.
						if (IsOpen != true) continue;
						try
						{
							_serialPort.Write(textToWrite);
							OnDataSent?.Invoke(this, textToWrite);
						}
						catch (System.IO.IOException e)
						{
							// An I/O error loses only this item; the drain goes on with the next
							// one.
							Telemetry.TrackException(e, true);
						}
						catch (UnauthorizedAccessException e)
						{
							var portName = _serialPort?.PortName;
							ClosePort();
							Error?.Invoke(this, new MessageBoxException(Translation._("Access is denied to the port") + "(" + portName + ")" + Environment.NewLine + Translation._("Only one program can use the COM port at a time and something else has control of the COM port. Try closing all other programs & unplug then reconnect the cable. If that doesn't work try restarting the computer."), e));
							Telemetry.TrackException(e, true);
							return;
						}
						catch (AggregateException ae)
						{
							// The port is closed first; the first access-denied or disposed inner
							// exception is reported through Error, and any other mix is logged and
							// rethrown from this task.
							var portName = _serialPort?.PortName;
							ClosePort();
							foreach (var e in ae.InnerExceptions)
							{
								if (e is UnauthorizedAccessException)
								{
									Error?.Invoke(this, new MessageBoxException(Translation._("Access is denied to the port") + "(" + portName + ")" + Environment.NewLine + Translation._("Only one program can use the COM port at a time and something else has control of the COM port. Try closing all other programs & unplug then reconnect the cable. If that doesn't work try restarting the computer."), ae));
									return;
								}
								else if (e is ObjectDisposedException)
								{
									Telemetry.TrackException(ae, true);
									Error?.Invoke(this, new MessageBoxException(Translation._("Failed to access the port") + "(" + portName + ")" + Environment.NewLine + Translation._("The specified COM port might be closed. Try opening the COM port again & unplug then reconnect the cable. If that doesn't work try restarting the computer."), ae));
									return;
								}
							}
							Telemetry.TrackException(ae);
							throw ae;
						}
					}
				}
				catch (TimeoutException)
				{
					// A write that passes the 500 ms WriteTimeout ends the drain; this return also
					// skips the recheck below, so the remaining text waits for the next Write.
					return;
				}
				finally
				{
					Monitor.Exit(_lockObject);
				}
				// Text enqueued after this drain's last dequeue but before the lock was released
				// would otherwise wait, since its own drain found the lock taken.
				if (!_textToWrite.IsEmpty)
					Task.Run(() => { writeToPort(); });
			}
		}

		/// <summary>
		/// An IOException from listing ports leaves the previous list in place; the returned list
		/// is whatever ListOfComPorts then holds.
		/// </summary>
		public IList<string> UpdateListofPorts()
		{
			try
			{
				ListOfComPorts = SerialPort.GetPortNames().ToList();
			}
			catch (System.IO.IOException) { }
			return ListOfComPorts;
		}

		#endregion

		#region Parse Data

		/// <summary>
		/// A new decoder is made on every access from the port's encoding, ASCII once opened, or
		/// UTF-8 when there is no port, so no partial character carries over between reads.
		/// </summary>
		private Decoder decoder => _serialPort?.Encoding.GetDecoder() ?? Encoding.UTF8.GetDecoder();

		/// <summary>
		/// Only for use with tests
		/// </summary>
		public void AddDataStringForTests(string testString)
		{
			// Each piece goes through AddDataPrimary as a separate read would, so lines cut across
			// pieces are joined by the text cache.
			foreach (var d in testString.SplitIntoChunks(200))
			{
				AddDataPrimary(Encoding.UTF8.GetBytes(d));
			}
		}
		/// <summary>
		/// Current read block size, shared with the listener; charBuffer must hold the decoded text
		/// of any block, which the listener keeps by resizing both together.
		/// </summary>
		int _blockLimit = 256;
		const int _blockLimitMax = 4096;
		char[] charBuffer = new char[256];

		/// <summary>
		/// For tests that feed more data per call than the current charBuffer holds.
		/// </summary>
		public void ExpandCharBufferForLargeTest(int newBufferSize)
		{
			charBuffer = new char[newBufferSize];
		}

		/// <summary>
		/// The decoded text must fit in charBuffer. Nulls and line feeds become carriage returns,
		/// and both raw bytes and cleaned text go to OnDataReceived before any parsing. While the
		/// mode is unknown both the byte parser and the text parser see the data; after one
		/// succeeds only that one runs.
		/// </summary>
		public void AddDataPrimary(byte[] data)
		{
			// Convert to string for the NMEADebugView
			int count = decoder.GetChars(data, 0, data.Length, charBuffer, 0);

			// Swap null terminators and newlines so no spaces are introduced in the middle of commands
			for (int i = 0; i < count; i++)
			{
				if (charBuffer[i] == 0)
					charBuffer[i] = '\r';
				if (charBuffer[i] == '\n')
					charBuffer[i] = '\r';
			}
			string chars = new string(charBuffer, 0, count);
			OnDataReceived?.Invoke(this, data, chars);

			// Attempt to guess at the message format being received.
			if (IsReadingByteMessage != false)
			{
				_cachedByteData.AddRange(data);
				// Data that no parser knows is kept no longer than the largest block, so the cache can't grow without bound
				if (_cachedByteData.Count > _blockLimitMax)
					_cachedByteData.RemoveRange(0, _cachedByteData.Count - _blockLimitMax);
				// Try and parse the data the first time we ge a result
				var bytes = Em38Mk2Message.TryParse(_cachedByteData).Cast<ISerialMessage>().ToList();
				if (bytes.Any())
				{
					// Once true, the text branch below is skipped, and in this class only the text
					// parser sets the flag back to false, so byte mode lasts unless it is changed
					// through the public setter.
					IsReadingByteMessage = true;
					// Force Cached bytes to include the message data without the header or length
					// and confirm the end of the packet is located
					for (int i = _cachedByteData.Count - 2; i >= 0; i--)
					{
						// The last FF FF pair wins: a cache of A B FF FF C gives i = 2 and leaves
						// FF C. With no pair the cache is left whole.
						if (_cachedByteData[i] == 0xFF && _cachedByteData[i + 1] == 0xFF)
						{
							_cachedByteData.RemoveRange(0, i + 1);
							break;
						}
					}
					processBuffer(bytes);
				}
			}
			// Covers both the undecided and the text mode; the returned remainder, an unfinished
			// line, is kept for the next read.
			if (IsReadingByteMessage != true)
			{
				_cachedChars += chars;
				_cachedChars = AddDataSecondary_NmeaString(_cachedChars);
			}
		}
		/// <summary>
		/// Everything before the last carriage return is split into lines and parsed, and the rest
		/// from that carriage return on is returned for the caller to prepend to the next read:
		/// "$GPGGA,1\r$GPV" parses "$GPGGA,1" and returns "\r$GPV". Since the remainder's only
		/// carriage return sits at position 0, the loop body runs at most once per call, and input
		/// whose only carriage return is at position 0 parses nothing.
		/// </summary>
		public string AddDataSecondary_NmeaString(string data)
		{
			int index;

			List<ISerialMessage> newMessageData = new List<ISerialMessage>();

			data = data.Replace("\n", "\r");

			// This ignores multiple nmea strings sent end to end, but whatever
			while ((index = data.LastIndexOf("\r")) > 0)
			{
				var tmp = data.Substring(0, index);
				List<string> strings = new List<string>();
				foreach (var v in tmp.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries))
				{
					// In case the data starts with a delimitor after splitting
					if (v.Length > 3 && !v.Contains("??"))
					{
						// Lines with these prefixes are dropped silently, raising no event at all.
						if (!v.StartsWith("$JD,OFFSETS,", StringComparison.InvariantCultureIgnoreCase)
						&& !v.StartsWith("$JD,GPRMC", StringComparison.InvariantCultureIgnoreCase)
						&& !v.StartsWith("$GPRMC", StringComparison.InvariantCultureIgnoreCase)
						&& !v.StartsWith("$JD,GPZDA", StringComparison.InvariantCultureIgnoreCase)
						&& !v.StartsWith("$GPZDA", StringComparison.InvariantCultureIgnoreCase)
						&& !v.StartsWith("Attitude Message", StringComparison.InvariantCultureIgnoreCase)
						&& !v.StartsWith("$GPRMC", StringComparison.InvariantCultureIgnoreCase))
						{
							strings.Add(v);
						}
					}
					else
					{
						// Lines of three characters or fewer, or containing "??", go out as
						// unhandled data.
						OnUnhandledDataReceived?.Invoke(this, v);
					}
				}

				// Keeps the last carriage return and any text after it, the start of a line not
				// yet complete.
				data = data.Substring(index);

				// Look for version, versionInstall & other single line messages
				var singleLineChecks = strings.Where(l => NmeaJdVersion.IsVersionString(l)).ToArray();
				if (singleLineChecks.Any())
				{
					NmeaJdVersion m = null;
					try
					{
						// All version lines of this batch are combined into one message; a parse
						// failure is logged, and those lines are still removed from further
						// parsing.
						m = NmeaJdVersion.FromString(singleLineChecks);
					}
					catch (Exception e)
					{
						Telemetry.TrackException(e);
					}
					if (m != null)
					{
						OnMessageReceived?.Invoke(this, m);
					}
					strings = strings.Except(singleLineChecks).ToList();
				}
				if (strings.Count > 0)
				{
					foreach (var s in strings)
					{
						// A line with no '$' is unhandled; one with text before the '$' is
						// reported as unhandled in full, and its part from the '$' on is still
						// parsed below.
						int startIndex = s.IndexOf("$");
						if (startIndex < 0)
						{
							OnUnhandledDataReceived?.Invoke(this, s);
							continue;
						}

						if (startIndex > 0)
						{
							var tmpString = s.Substring(0, startIndex);

							OnUnhandledDataReceived?.Invoke(this, s);

							s.Remove(0, startIndex);
						}
						// Some GPS send multiple NMEA commands on the same line
						foreach (var vs in s.Substring(startIndex).Split(new[] { '$' }, StringSplitOptions.RemoveEmptyEntries))
						{
							// Splitting on '$' drops it, so it is put back on each piece:
							// "$A*11$B*22" becomes "$A*11" and "$B*22".
							string v = "$" + vs;
							try
							{
								// Process each string.
								var m = NmeaGGA.TryParse(v)
									??  NmeaGSA.TryParse(v) // split these two as soon as we need either one of them
									??  NmeaVTG.TryParse(v)
									??  NmeaAttitude.TryParse(v)
									??  NmeaJdVolts.TryParse(v)
									??  NmeaSolsteerAuth1.TryParse(v)
									??  NmeaSolsteerAuth2.TryParse(v)
									??  NmeaSolsteerVersion.TryParse(v)
									??  NmeaJdGLL2.TryParse(v)
									??  NmeaJdBackalt.TryParse(v)
									??  NmeaJdiGradeStatus.TryParse(v)
									??  NmeaSDDPT.TryParse(v)
									??  NmeaDualEmPdlm.TryParse(v)
									??  NmeaDualEmPdlmA.TryParse(v)
									??  NmeaDualEmPdlmB.TryParse(v)
									??  NmeaDualEmPdlmB.TryParse(v)
									;
								// Parsers are tried in order and the first non-null result is
								// used; any parsed sentence sets the mode to text, which clears
								// the byte cache.
								if (m != null)
								{
									IsReadingByteMessage = false;
									// Multiple messages may be recieved in the same parse
									newMessageData.Add(m);
								}
								else
								{
									OnUnhandledDataReceived?.Invoke(this, v);
								}
							}
							catch (BadChecksumException)
							{
								// A bad checksum is reported as unhandled and logged, while an
								// ArgumentOutOfRangeException drops the piece with no event.
								OnUnhandledDataReceived?.Invoke(this, v);
								Telemetry.Info("Bad checksum", ("nmeaString", v));
							}
							catch (ArgumentOutOfRangeException)
							{
								// ignore this here as it just means it was badly formatted
							}
							catch (Exception e)
							{
								OnUnhandledDataReceived?.Invoke(this, v);
								Telemetry.Warn("processNmeaString exception", ("string", v));
								Telemetry.TrackException(e);
							} 
						}
					}
				}
			}

			// Messages from the whole call go out as one batch, so the newest-per-type filtering
			// applies across all lines of one read.
			processBuffer(newMessageData);
			// Keep partial string for next pass around
			return data;
		}
		/// <summary>
		/// Consumes the list given to it, leaving it empty. With KeepAllData every message is
		/// raised front to back. Otherwise the list is walked from the end and a message is raised
		/// only if no later one of the same type for the same implement was, so [A1, B, A2], where
		/// A1 and A2 share type and implement, raises A2 then B. Messages without an implement
		/// index count as Implement1.
		/// </summary>
		internal void processBuffer(List<ISerialMessage> buffer)
		{
			// Tracks, for this call only, which implements have already had a message of each type
			// raised.
			Dictionary<Type, List<Implement>> hasSent = new Dictionary<Type, List<Implement>>();
			// Sort through messages and ensure we keep only one type per implement if using byte messages
			void TryInvoke(Implement index, ISerialMessage nmea)
			{
				if (KeepAllData == true)
				{
					OnMessageReceived?.Invoke(this, nmea);
				}
				else
				{
					var t = nmea.GetType();
					if (!hasSent.ContainsKey(t))
						hasSent[t] = new List<Implement>();
					var l = hasSent[t];
					if (!l.Contains(index))
					{
						OnMessageReceived?.Invoke(this, nmea);
						l.Add(index);
					}
				}
			}
			while(buffer.Count > 0)
			{
				var nmea = KeepAllData == true ? buffer[0] : buffer[buffer.Count - 1];
				buffer.RemoveAt(KeepAllData == true ? 0 : buffer.Count - 1);
				if (nmea is IHasImplementIndex idx)
				{
					TryInvoke(idx.ImplementIndex, nmea);
				}
				else
				{
					TryInvoke(Implement.Implement1, nmea);
				}
			}
		}

		#endregion

		/// <summary>
		/// Needs a '$' before the first '*' and exactly two characters after that '*', compared
		/// case-insensitively with the computed sum. "$AB*03" passes: its length 6 equals 3 + 3,
		/// and 'A' 0x41 XOR 'B' 0x42 is 0x03.
		/// </summary>
		public static bool HasCorrectNmeaChecksum(string nmeaString)
		{
			bool hasValidChecksum = false;
			int startAKAfterDollar = nmeaString.IndexOf("$");
			int dataLength = nmeaString.IndexOf("*");

			bool hasLengthOfString = (nmeaString.Length) == (dataLength + 3);

			if (startAKAfterDollar > -1 && dataLength > startAKAfterDollar && hasLengthOfString)
			{
				// string provided checksum
				hasValidChecksum = String.Equals(nmeaString.Substring(nmeaString.Length - 2, 2), GetNMEAChecksum(nmeaString), StringComparison.InvariantCultureIgnoreCase);
			}
			return hasValidChecksum;
		}
		/// <summary>
		/// XORs every character up to the first '*', skipping every '$', and returns two upper-case
		/// hex digits; without a '*' the whole string is used. A character above 255 makes
		/// Convert.ToByte throw OverflowException.
		/// </summary>
		public static string GetNMEAChecksum(string sNMEAString)           // function calculates and returns checksum in hexadecimal as a string.
		{
			byte chksum = 0;                                                  // first byte
			string str = sNMEAString;                              // xor variable c with every char that's in the data
			foreach (char c in str)
			{
				if (c == '$')                                             // do nothing for the dollar or end charecters
					continue;
				if (c == '*')
					break;
				chksum ^= Convert.ToByte(c);
			}
			return chksum.ToString("X2");                               // conver the checksum to hex!
		}
	}
}
