/*
 * Polls a main board over Modbus, using TCP when the host is PiPc and RTU over a serial port
 * otherwise. Each PollAndProcess cycle connects if needed, writes the alarm output while alarm
 * processing is enabled, and applies at most one queued alarm command. It then reads two analog
 * registers and raises AIRead with them. PollAndProcess and OnPollFinish override members of
 * PollingDevice, and Log and CancellationSource are inherited. SetAlarm and ResetAlarm only
 * enqueue commands, which a later poll cycle consumes.
 */
using GalroRa.Modbus;
using Bmars3Console.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Bmars3Console.BMARS3
{
	public class MainBoard : PollingDevice
	{
		public MainBoard() : base(MainBoard.LOGGER_NAME)
		{
		}

		public event MainBoard.AIReadEventHandler AIRead;
		public event MainBoard.AlarmStateSetEventHandler AlarmStateSet;

		public bool IsInAlarmState { get; set; }

		protected override void PollAndProcess()
		{
			if (Program.Cfg.Options.HostComputer == Configuration.HostHardware.PiPc)
			{
				// The PiPc host uses output register 3 and input register 30004; other hosts use 1
				// and 30001.
				this.MB_REG_DO = this.MB_REG_DO3;
				this.MB_REG_AI = this.MB_REG_AI4;
				// A TCP client is created when the current client is null or of another type.
				if (!(this.MbClient is ModbusTcpClient))
				{
					this.MbClient = new ModbusTcpClient(this.DeviceRtu, this.IPAddress, this.TcpPort);
				}
				// The client is rebuilt when IPAddress has changed since it was created.
				if ((this.MbClient as ModbusTcpClient).DevAddr != this.IPAddress)
				{
					this.MbClient.Disconnect();
					this.MbClient = null;
					this.MbClient = new ModbusTcpClient(this.DeviceRtu, this.IPAddress, this.TcpPort);
				}
				if (!this.MbClient.Connected)
				{
					try
					{
						(this.MbClient as ModbusTcpClient).ConnectTimeout = 5000;
						(this.MbClient as ModbusTcpClient).ReadTimeout = 2000;
						this.MbClient.Connect();
						this.Log.Info("TCP Client Connected remote device.");
					}
					catch (Exception ex)
					{
						this.Log.Error("TCP Client cannot connect to remote device.");
						this.Log.Error("Exception: " + ex.Message);
						AIReadEventHandler handler = this.AIRead;
						if (handler != null)
						{
							// On a failed connect, AIRead is raised with an empty list and the
							// second flag false. The code then waits up to 100 × 100 ms = 10 s
							// unless cancelled, and skips the rest of the cycle.
							handler(this, new AIReadEventArgs(new List<int>(), false, false));
						}
						int waitSteps = 0;
						while (!this.CancellationSource.Token.IsCancellationRequested && waitSteps++ < 100)
						{
							Thread.Sleep(100);
						}
						return;
					}
				}
			}
			else
			{
				this.MB_REG_DO = this.MB_REG_DO1;
				this.MB_REG_AI = this.MB_REG_AI1;
				if (this.MbClient == null || !this.MbClient.Connected)
				{
					// Up to three attempts are made, with 1 s between failures. After the third
					// failure, AIRead is raised and the code waits up to 10 s, as on the TCP path.
					int attemptsLeft = 3;
					while (attemptsLeft-- > 0)
					{
						try
						{
							if (this._SerialPort != null)
							{
								this._SerialPort.Close();
								this._SerialPort.Dispose();
								this._SerialPort = null;
							}
							this.Log.Info("Open Serial Port " + this.SerialPortName);
							this._SerialPort = new SerialPort(this.SerialPortName, 115200, Parity.None, 8, StopBits.One);
							this._SerialPort.Open();
							this.Log.Info("Switch board to RUN mode ...");
							// With RTS low, DTR is pulsed high for 20 ms, then the code waits 10 s
							// before any Modbus traffic.
							this._SerialPort.RtsEnable = false;
							this._SerialPort.DtrEnable = true;
							Thread.Sleep(20);
							this._SerialPort.DtrEnable = false;
							Thread.Sleep(10000);
							this.Log.Info("Start communication ...");
							break;
						}
						catch (Exception ex)
						{
							if (attemptsLeft == 0)
							{
								this.Log.Error("RTU Client cannot connect to remote device.");
								this.Log.Error("Exception: " + ex.Message);
								AIReadEventHandler handler = this.AIRead;
								if (handler != null)
								{
									handler(this, new AIReadEventArgs(new List<int>(), false, false));
								}
								int waitSteps = 0;
								while (!this.CancellationSource.Token.IsCancellationRequested && waitSteps++ < 100)
								{
									Thread.Sleep(100);
								}
								return;
							}
							this.Log.Info("SerialPort Open failed. retry ...");
							Thread.Sleep(1000);
						}
					}
					// A new RTU client wraps the newly opened port each time the client is missing
					// or disconnected.
					this.MbClient = new ModbusRtuClient(this._SerialPort, this.DeviceRtu)
					{
						BytesWriteMode = BytesWriteMode.OneByOne_NoPause,
						InterCharacterDelay = 0,
						BatchWriteSupport = true,
						ReadTimeout = 1000
					};
				}
			}
			bool connectionSuccessful = true;
			try
			{
				if (this.IsProcessingAlarm)
				{
					// The output is written inverted: alarm state true writes 0 and false writes
					// 1, matching SetAlarm (0) and ResetAlarm (1).
					int outputValue = (this.IsInAlarmState ? 0 : 1);
					// This write repeats every cycle while processing is enabled. AlarmStateSet is
					// raised only after the write succeeds.
					this.MbClient.WriteRegister(this.MB_REG_DO, outputValue, false);
					AlarmStateSetEventHandler alarmStateSet = this.AlarmStateSet;
					if (alarmStateSet != null)
					{
						alarmStateSet(this, new AlarmStateSetEventArgs
						{
							State = this.IsInAlarmState,
							IsSetSuccessful = true
						});
					}
				}
			}
			catch (Exception ex)
			{
				this.Log.Error("Cannot wrie ALARM state to remote device.");
				this.Log.Error("Exception: " + ex.Message);
				this.Log.Error("Request: " + BitConverter.ToString(this.MbClient.LastRequest ?? new byte[0]));
				this.Log.Error("Reply: " + BitConverter.ToString(this.MbClient.LastReply ?? new byte[0]));
			}
			try
			{
				MainBoard.Commands commands;
				// Only one command is applied per cycle. While alarm processing is on, the next
				// cycle's alarm write replaces what the command wrote.
				if (this.CommandQueue.Count > 0 && this.CommandQueue.TryDequeue(out commands))
				{
					if (commands == MainBoard.Commands.SetAlarm)
					{
						this.Log.Info("Set alarm.");
						this.MbClient.WriteRegister(this.MB_REG_DO, 0, false);
					}
					if (commands == MainBoard.Commands.ResetAlarm)
					{
						this.Log.Info("Reset alarm.");
						this.MbClient.WriteRegister(this.MB_REG_DO, 1, false);
					}
				}
			}
			catch (Exception ex)
			{
				this.Log.Error("Cannot process command.");
				this.Log.Error("Exception: " + ex.Message);
				this.Log.Error("Request: " + BitConverter.ToString(this.MbClient.LastRequest ?? new byte[0]));
				this.Log.Error("Reply: " + BitConverter.ToString(this.MbClient.LastReply ?? new byte[0]));
			}
			List<int> values = new List<int>();
			try
			{
				// The read covers two registers starting at MB_REG_AI. On failure, values stays an
				// empty list.
				values = this.MbClient.ReadBatchRegisters(this.MB_REG_AI, 2, false);
				connectionSuccessful = true;
			}
			catch (Exception ex)
			{
				connectionSuccessful = false;
				this.Log.Error("Cannot read sensor values from remote device.");
				this.Log.Error("Exception: " + ex.Message);
				this.Log.Error("Request: " + BitConverter.ToString(this.MbClient.LastRequest ?? new byte[0]));
				this.Log.Error("Reply: " + BitConverter.ToString(this.MbClient.LastReply ?? new byte[0]));
				if (this.MbClient.Connected)
				{
					// Disconnecting and dropping the serial port forces a reconnect at the start
					// of the next cycle.
					this.MbClient.Disconnect();
					if (this._SerialPort != null)
					{
						this._SerialPort.Close();
						this._SerialPort.Dispose();
						this._SerialPort = null;
					}
				}
			}
			if (!this.CancellationSource.Token.IsCancellationRequested)
			{
				AIReadEventHandler handler = this.AIRead;
				if (handler != null)
				{
					// After a read attempt, the second flag is true and the third reports whether
					// the read succeeded. Nothing is raised once cancellation is requested.
					handler(this, new AIReadEventArgs(values, true, connectionSuccessful));
				}
				Thread.Sleep(20);
			}
		}

		protected override void OnPollFinish()
		{
			if (this.MbClient != null)
			{
				((IDisposable)this.MbClient).Dispose();
			}
			this.MbClient = null;
		}

		internal void SetAlarm()
		{
			this.CommandQueue.Enqueue(MainBoard.Commands.SetAlarm);
		}

		internal void ResetAlarm()
		{
			this.CommandQueue.Enqueue(MainBoard.Commands.ResetAlarm);
		}

		internal void EnableAlarmProcessing()
		{
			this.IsProcessingAlarm = true;
		}

		internal void DisableAlarmProcessing()
		{
			this.IsProcessingAlarm = false;
		}

		/// <summary>
		/// DeviceRtu, TcpPort, IPAddress and SerialPortName are read at each connect. Changing
		/// IPAddress triggers a TCP reconnect on the next cycle.
		/// </summary>
		public byte DeviceRtu = 1;

		public int TcpPort = 502;

		public string IPAddress = "127.0.0.1";

		public string SerialPortName = "COM2";

		private SerialPort _SerialPort;

		private IModbusClient MbClient;

		/// <summary>
		/// MB_REG_DO and MB_REG_AI are set again at the start of every PollAndProcess, according to
		/// the host type.
		/// </summary>
		public int MB_REG_DO;

		public int MB_REG_AI;

		private readonly int MB_REG_AI1 = 30001;

		private readonly int MB_REG_AI4 = 30004;

		private readonly int MB_REG_DO3 = 3;

		private readonly int MB_REG_DO1 = 1;

		private ConcurrentQueue<MainBoard.Commands> CommandQueue = new ConcurrentQueue<MainBoard.Commands>();

		/// <summary>
		/// Starts true, so the alarm output is written from the first cycle until
		/// DisableAlarmProcessing is called.
		/// </summary>
		private bool IsProcessingAlarm = true;

		public static readonly int ADC_ZERO_LEVEL_CG_AI = 1980;

		public static readonly int ADC_ZERO_LEVEL_MM_AI = 1966;

		public static readonly double ADC_RAW_TO_AMPERES_COEFFICIENT = 0.1515151515;

		public static readonly double ADC_RAW_TO_MILLIAMPERES_COEFFICIENT = 0.006060606;

		private static readonly string LOGGER_NAME = "MNBRD";

		public delegate void AIReadEventHandler(object sender, AIReadEventArgs e);

		public delegate void AlarmStateSetEventHandler(object sender, AlarmStateSetEventArgs e);

		private enum Commands
		{
			SetAlarm,
			ResetAlarm
		}
	}
}
