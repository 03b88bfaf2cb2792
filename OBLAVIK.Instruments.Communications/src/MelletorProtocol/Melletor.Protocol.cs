/*
 * Adds device operations to the instrument class, each sent through melletorCommands: reading
 * identity and base configuration into an InstrumentInformation, fetching channel readings, and
 * rebuilding the instrument's alarm table. UpdateDb first checks the model with CheckIsPro. It
 * then downloads /som.db to a temporary file, replaces its GenericAlarm rows through an EF Core
 * SQLite context, uploads the result as /som_updated.db and finishes with HotSwapDb, reporting
 * progress over three stages. The methods rely on class state such as IsConnected, the transport
 * fields and blocksize.
 */
namespace OBLAVIK.Instruments.Communications.MelletorProtocol
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Microsoft.EntityFrameworkCore;
	using Microsoft.Extensions.Logging;
	using OBLAVIK.Instruments.Communications.MelletorProtocol.Data;
	using OBLAVIK.Melletor.GasAnalyserManager.Data;
	using DB = OBLAVIK.Instruments.Melletor.Models;

	#region Instrument class

	public partial class MelletorProtocolInstrument : IInstrument
	{
		#region Public methods

		/// <summary>
		/// Reads the identity module-transaction parameter, then writes 0 back to it as a U8, and
		/// returns the value read before that reset, so each call clears the setting on the device.
		/// </summary>
		public async Task<ModuleTransactionOption> GetDataWriteInSomDb()
		{
			var value = await melletorCommands
				.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, (byte)IdentitySettings.IDENTITY_MODULE_TRANSACTION);

			await melletorCommands
				.SetConfigurationParameterAsync(
					(byte)ConfigurationTypes.TYPE_CFG_IDENTITY,
					(byte)IdentitySettings.IDENTITY_MODULE_TRANSACTION,
					0,
					(byte)0,
					MelletorDataTypes.U8);
			return (ModuleTransactionOption)(byte)value;
		}

		/// <summary>
		///     Get information about connected instrument
		/// </summary>
		/// <param name="token"></param>
		/// <returns></returns>
		public async Task<InstrumentInformation> GetInformationAsync(CancellationToken token)
		{
			var instrumentInformation = new InstrumentInformation();
			instrumentLogger.LogInformation(
				$"Before GetBaseConfigurationAsync melletorCommands==null {melletorCommands == null}; IsConnected == {IsConnected}");
			// When not connected, an empty InstrumentInformation is returned instead of an
			// exception, so callers must cope with default fields.
			if (!IsConnected)
			{
				instrumentLogger.LogWarning($"GetInformationAsync  is interrupted on stage 1  IsConnected == {IsConnected}");
				return instrumentInformation;
			}
			var cfg = await melletorCommands
				.GetBaseConfigurationAsync(token);
			// Connection is checked again because it can drop while the base configuration request
			// is awaited; in that case the object is returned still empty.
			if (IsConnected)
			{
				instrumentLogger.LogInformation($"GetBaseConfigurationAsync was executed cfg==null {cfg == null}");
				// ReleaseVersion is preferred; SoMDataVersion is used only when ReleaseVersion is
				// null.
				instrumentInformation.FirmwareVersion =
					cfg.ReleaseVersion == null ? cfg.SoMDataVersion.ToString() : cfg.ReleaseVersion.ToString();
				instrumentInformation.ModelCode = cfg.ModelCode;
				instrumentInformation.Model = (IQModel)cfg.ModelCode;
				// The same three models are tested in CheckIsPro, so both lists must change
				// together.
				instrumentInformation.IsPro = instrumentInformation.Model == IQModel.GAPRO
											  || instrumentInformation.Model == IQModel.GEMPRO
											  || instrumentInformation.Model == IQModel.BIOGASPRO;
				instrumentInformation.ModelName = cfg.ProductName;
				instrumentInformation.Platform = HardwarePlatform.Melletor;
				instrumentInformation.SerialNumber = cfg.SerialNumber;
				instrumentLogger.LogInformation(isBtTransport
					? $"before get Port isBitTransport {isBtTransport}, DeviceAddress {DeviceAddress?.ToString()}"
					: $"before get Port isBitTransport {isBtTransport}, RemoteEndPoint {tcpConnection?.Client?.RemoteEndPoint?.ToString()}")
					;
				// Port is the Bluetooth device address for Bluetooth transport, otherwise the TCP
				// remote endpoint.
				instrumentInformation.Port = isBtTransport
					? DeviceAddress.ToString()
					: tcpConnection.Client.RemoteEndPoint.ToString();
				instrumentLogger.LogInformation(
					$"Before GetConfigurationParameterAsync melletorCommands==null {melletorCommands == null}; IsConnected == {IsConnected}");
				// Brand is taken from the branding-name identity parameter, read as a separate
				// request after the base configuration.
				var modelValue = await melletorCommands
					.GetConfigurationParameterAsync(ConfigurationTypes.TYPE_CFG_IDENTITY, (byte)IdentitySettings.IDENTITY_BRANDINGNAME);
				instrumentInformation.Brand = modelValue.ToString();
			}
			else
			{
				instrumentLogger.LogWarning(
					$"GetInformationAsync  is interrupted on stage 2  IsConnected == {IsConnected}");
			}
			return instrumentInformation;
		}

		/// <summary>
		///     Updates database of the instrument
		/// </summary>
		/// <param name="progress"></param>
		/// <param name="Alarms"></param>
		/// <param name="token"></param>
		/// <returns></returns>
		public async Task<int> UpdateDb(IProgress<CommunicationProgress> progress, List<AlarmTargetSetting> Alarms, CancellationToken token)
		{

			// Only the Pro models (GAPRO, GEMPRO, BIOGASPRO) have a database to update; other models get an error
			// report and -1.
			if (await CheckIsPro(token))
			{
				var rows = 0;
				// Stage 1 of 3 is the download, stage 2 the alarm rewrite and upload, stage 3 the
				// hot swap.
				progress.Report(new CommunicationProgress(ProgressStates.Initialising, 1, 3, 0, int.MaxValue, null));

				var tmpFile = Path.GetTempFileName();
				// The wrapping Progress overwrites stage, stage count and state on each report
				// from ReadFileAsync, so the caller sees it as stage 1 of 3.
				await ReadFileAsync("/som.db", tmpFile, new Progress<CommunicationProgress>(x =>
				{
					x.Stage = 1;
					x.NumberOfStages = 3;
					x.State = ProgressStates.Initialising;
					progress.Report(x);
				}), token);

				try
				{
					// The context opens the downloaded copy, so all edits touch only the temporary
					// file until it is uploaded.
					DB.SoMDBContext context = new DB.SoMDBContext(new DbContextOptionsBuilder<DB.SoMDBContext>().UseSqlite(@"DataSource=" + tmpFile).Options);

					// Every existing alarm is removed, so after saving the table holds exactly the
					// entries of Alarms.
					context.GenericAlarm.RemoveRange(context.GenericAlarm.ToArray());

					var count = 0;
					foreach (var cfgAlarm in Alarms)
					{
						var res = new DB.GenericAlarm()
						{
							ChannelId = cfgAlarm.ChannelId,
							AlarmTargetTypes = (Int64)cfgAlarm.Type,
							TriggerRules = (Int64)cfgAlarm.Rule,
							Value1 = cfgAlarm.Value1,
							Value2 = cfgAlarm.Value2.HasValue ? cfgAlarm.Value2.Value : 0
						};

						context.GenericAlarm.Add(res);

						count++;
						// Percentage uses integer division; with three alarms it reports 33, 66
						// and 100. An empty list never enters the loop, so no division by zero
						// occurs.
						progress.Report(new CommunicationProgress(ProgressStates.Transferring, 2, 3, 0, int.MaxValue, null) { Percentage = (count * 100 / Alarms.Count) });
					}

					// SaveChanges returns the number of rows written, counting both the deletions
					// and the inserts, and this is the value returned on success.
					rows = context.SaveChanges();
				}
				catch (Exception ex)
				{
					// Any failure while reading or saving ends the update with -1 before anything
					// is uploaded.
					progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue, null)
					{
						Percentage = 100,
						Message = ex.ToString()
					});

					return -1;
				}

				if (rows<0)
				{
					progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue, null) { Percentage = 100 });
					return -1;
				}

				// The edited database is uploaded under a new name with FileMode.Create, leaving
				// /som.db in place until the hot swap.
				int copyresult = await WriteFileAsync(tmpFile, "/som_updated.db", FileMode.Create, this.blocksize, new Progress<CommunicationProgress>(x =>
				{
					x.Stage = 2;
					x.NumberOfStages = 3;
					x.State = ProgressStates.Transferring;
					progress.Report(x);
				}), token);

				// A nonzero result from WriteFileAsync means the upload failed, so the swap is
				// skipped.
				if (copyresult != 0)
				{
					File.Delete(tmpFile);
					return -1;
				}

				// HotSwapDb reports as stage 3; a nonzero result turns the whole update into -1.
				byte swapresult = await HotSwapDb(progress, 3, token);

				File.Delete(tmpFile);

				return swapresult != 0 ? -1 : rows;
			}
			else
			{
				progress.Report(new CommunicationProgress(ProgressStates.CompletedWithErrors, 2, 0, 0, int.MaxValue, null) { Percentage = 100, Message = "Model type not supported" });
				return -1;
			}
		}

		public async Task<List<ChannelReading>> RequestChannelReadings(
			List<int> channels,
			ChannelReadingTypes readingTypes = ChannelReadingTypes.AgentLinear | ChannelReadingTypes.FactoryLinear | ChannelReadingTypes.UserLinear | ChannelReadingTypes.Filtered,
			CancellationToken cancellationToken = default(CancellationToken))
		{
			// Channel numbers are narrowed to ushort, so values above 65535 wrap.
			ushort[] list = new ushort[channels.Count];
			for (int i = 0; i < channels.Count; i++)
				list[i] = (ushort)channels[i];

			var res = await melletorCommands
				.GetChannelReadingsAsync(list, readingTypes, cancellationToken);

			List<ChannelReading> values = new List<ChannelReading>();

			foreach (var item in res)
			{
				// Status bits 1 to 3 form the ReadingStatus; for example, Status 0x0B shifts to 5
				// and masking with 0x07 keeps 5.
				int status = item.Status >> 1;
				status &= 0x07;
				ChannelReading reading = new ChannelReading
				{
					Id = (int)item.Id
				};

				// All four value types are filled for every reading, whatever readingTypes asked
				// for, and each one shares the same status.
				reading.Values[ChannelReadingTypes.Filtered] =
					new ChannelValue()
					{
						Number = item.Filtered,
						Status = (ReadingStatus)status
					};

				// Source fields map to reading types by different names: LinA to AgentLinear, LinF to
				// FactoryLinear, LinU to UserLinear. Keep this mapping when changing either side.
				reading.Values[ChannelReadingTypes.AgentLinear] =
					new ChannelValue()
					{
						Number = item.LinA,
						Status = (ReadingStatus)status
					};
				reading.Values[ChannelReadingTypes.FactoryLinear] =
					new ChannelValue()
					{
						Number = item.LinF,
						Status = (ReadingStatus)status
					};
				reading.Values[ChannelReadingTypes.UserLinear] =
					new ChannelValue()
					{
						Number = item.LinU,
						Status = (ReadingStatus)status
					};

				values.Add(reading);
			}

			return values;
		}

		#endregion

		#region Private methods

		/// <summary>
		///     Makes difference between those equipments
		/// </summary>
		/// <returns></returns>
		private async Task<bool> CheckIsPro(CancellationToken token)
		{
			// Each call sends a fresh base configuration request instead of using cached
			// information.
			MelletorBaseConfiguration cfg = await melletorCommands
				.GetBaseConfigurationAsync(token);

			var model = (IQModel)cfg.ModelCode;

			return model == IQModel.GAPRO || model == IQModel.GEMPRO || model == IQModel.BIOGASPRO;
		}

		/// <summary>
		///     hotswapduration
		///     totalsize
		///     blocksize
		/// </summary>
		/// <param name="data"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<bool> ControlDevice(ControlCommands message, object data, CancellationToken cancellationToken)
		{
			// The command value passes through byte into the device control enum; success means
			// the device replied 0.
			byte res = await melletorCommands
				.ControlDeviceAsync((MelletorDeviceControls)(byte)message, data, cancellationToken);

			return res == 0;
		}

		/// <summary>
		///     Makes delete of all memory area
		/// </summary>
		/// <param name="areas"></param>
		/// <param name="token"></param>
		/// <returns></returns>
		private async Task<bool> DeleteStorageAreas(MemoryAreas areas, CancellationToken token)
		{
			byte res = 0;

			// The memory area flags pass through ushort to become StorageAreas; only a reply of 0
			// counts as success.
			var memArea = (StorageAreas)(ushort)areas;
			res = await melletorCommands
				.DeleteStorageAreaAsync(memArea, token);

			return res == 0;
		}

		#endregion
	}

	#endregion
}
