/*
 * Turns device operations into request/reply exchanges over an IModuleTransport. Each public
 * method builds a ModuleCommand from a command code and a byte payload and passes it to
 * SendAndReceiveAsync. It then reads the reply payload either as a ResultCode taken from its first
 * byte or as a typed data object. SendAndReceiveAsync holds a per-instance semaphore for the whole
 * exchange, so calls on one instance never interleave on the transport, and it retries failed
 * attempts before throwing. Many getters treat a one-byte reply payload as a status code and throw
 * instead of parsing it. The flash erase and write calls raise the transport read timeout for
 * their exchange, and the battery calls all travel inside the ExtendedCmd command code.
 */
using OBLAVIK.Melletor.Modules.Communications.Data;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CC = OBLAVIK.Melletor.Modules.Communications.Commands.CommandCode;

namespace OBLAVIK.Melletor.Modules.Communications
{
    /// <summary>
    /// Holds only the transport, the last address set through SetAddressAsync, and a semaphore that
    /// serialises exchanges. Every command method depends on SendAndReceiveAsync, so the retry and
    /// locking rules there apply to all of them.
    /// </summary>
    public class ModuleCommands : IModuleCommands
    {
        /// <summary>
        /// The underlying transport instance
        /// Must be set ahead of SetAddressAsync
        /// </summary>
        public IModuleTransport transport { get; private set; }

        /// <summary>
        /// The 'default' device address
        /// </summary>
        public byte Address { get; private set; }

        /// <summary>
        /// Gets the transport instance
        /// </summary>
        public IModuleTransport Transport
        {
            get
            {
                // Returns the same object as the lowercase transport property. That property is
                // assigned only in the constructor, because its setter is private.
                return this.transport;
            }
        }

        /// <summary>
        /// Gets a string that uniquely identifies an open transport/device
        /// </summary>
        public string ConnectionIdentifier
        {
            get
            {
                // Joins the transport's connection name and the current Address with a slash. For
                // example, a connection named X with Address 5 gives "X/5". Address is 0 until
                // SetAddressAsync succeeds, so a fresh instance reports "X/0".
                return $"{this.transport.ConnectionName}/{this.Address}";
            }
        }

        ///
        /// Implement IModuleCommands
        ///

        /// <summary>
        /// Constructor
        /// </summary>
        public ModuleCommands(IModuleTransport transport)
        {
            // The transport is stored as given, with no null check. A null transport fails only on
            // the first use of a member that touches it, such as ConnectionIdentifier or any
            // command.
            this.transport = transport;
        }

        /// <summary>
        /// Performs one locked request/reply exchange with up to retries attempts. On a non-null
        /// reply it returns that reply at once. A null reply, or any exception other than
        /// InvalidOperationException, uses up one attempt. An InvalidOperationException ends all
        /// attempts immediately. When the loop ends without a reply, it throws
        /// ModuleCommunicationsException with status RetryFailure.
        /// </summary>
        protected async Task<ModuleReply> SendAndReceiveAsync(ModuleCommand cmd, int retries = 3)
        {
            // This text becomes the exception message only when no exception was caught. For
            // example, it is kept when every attempt returned a null reply.
            string error = "SendAndRecieve retry gave up";

            // The wait happens before the try block, so the finally block releases only a slot
            // this call actually took. The wait has no timeout or cancellation, so a caller blocks
            // for as long as another exchange holds the lock.
            await this.commsLock.WaitAsync();
            try
            {
                bool succeeded = false;
                int tries = 0;
                ModuleReply packet = null;

                // If retries is 0 or negative, the loop body never runs and the method throws
                // straight away without sending anything.
                while ((succeeded == false) && (tries < retries))
                {
                    try
                    {
                        // The flush is skipped on a closed transport. The write below still runs,
                        // and whatever the transport does when closed is caught by the handlers
                        // that follow.
                        if (this.transport.IsOpen())
                        {
                            // make sure there are no old responses in the recieve buffer
                            // this is a best effort only due to the asynchronous nature, do not expect to catch everything here
                            this.transport.Flush();
                        }

                        // send the command
                        await this.transport.WriteCommandAsync(cmd);

                        // read the reply, default timeout at the Transport is large enough to allow firmware upgrade without changing it
                        packet = await this.transport.ReceiveReplyAsync();

                        // received a result, leave the retry loop
                        if (packet == null)
                        {
                            // After a null reply, the buffer is flushed and the loop waits 500 ms
                            // before the next attempt. This happens after the last attempt too.
                            // With retries = 3 and three null replies, that adds three sends,
                            // three receive timeouts and about 1.5 s of delay before the throw.
                            try
                            {
                                this.transport.Flush();
                                await Task.Delay(500);
                            }
                            catch (InvalidOperationException e)
                            {
                                // An InvalidOperationException from the recovery flush is handled
                                // like one from the main exchange. It records the message and
                                // forces the loop to end.
                                error = e.ToString();
                                tries = retries;
                                continue;
                            }

                            // The increment sits here because the continue skips the shared
                            // increment at the bottom of the loop.
                            tries++;
                            continue;
                        }

                        // Returning from inside the try block still runs the finally block, so the
                        // semaphore is released on success as well.
                        return packet;
                    }
                    catch (InvalidOperationException e)
                    {
                        // worst case, there's a mostly deterministic fault so just fail here
                        error = e.ToString();
                        // Setting tries to retries makes the loop condition false. The continue
                        // skips the increment, so tries does not go past retries.
                        tries = retries;
                        continue;
                    }
                    catch (Exception e)
                    {
                        // Any other exception costs one attempt. Its text replaces the previous
                        // error, so the exception thrown at the end reports only the last failure.
                        error = e.ToString();
                    }

                    tries++;
                }

                // The status-code argument is 0 and the message ends with the command code, so the
                // caller can tell which command gave up.
                throw new ModuleCommunicationsException(cmd.Code, error + ". CommandCode: " + cmd.Code.ToString(), 0, PacketStatuses.RetryFailure);
            }
            finally
            {
                // Releasing in finally lets the next queued exchange run even when this one threw.
                this.commsLock.Release();
            }
        }

        /// <summary>
        /// Closes the transport synchronously and returns an already completed task. It does not
        /// take commsLock, so it can run while an exchange is in progress.
        /// </summary>
        public Task Close()
        {
            this.transport.Close();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Sends a control command to the module
        /// </summary>
        /// <param name="type"></param>
        public async Task<Commands.ResultCode> ControlModuleAsync(Commands.ModuleControlType type)
        {
            // Sends the control type as a single payload byte. The reply's first byte is cast to
            // ResultCode, which is the same pattern every set-style method in this class uses.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.ModuleControl,
                    new byte[] { (byte)type }
                ),
            3)).Payload[0];
        }

        /// <summary>
        /// Gets the status of the module.
        /// </summary>
        public async Task<Status> GetStatusAsync()
        {
            // The whole reply payload goes to Status without the one-byte length check that many
            // other getters use. A one-byte error reply is therefore handed to the Status
            // constructor as is.
            return new Status((await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetStatus,
                    null
                ))).Payload);
        }

        /// <summary>
        /// Request device to perform self-test of its memory
        /// </summary>
        public async Task<Commands.ResultCode> StartSelfTestAsync()
        {
            // The command has no payload, and the first byte of the reply is read as the result
            // code.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.StartSelfTest,
                    null
                )
            )).Payload[0];
        }

        public async Task<OversampleSettings> GetOversampleSettingsAsync()
        {
            // Like GetStatusAsync, this passes the raw payload to the parser without checking for
            // a one-byte error reply.
            return new OversampleSettings((await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetOversampleSettings,
                    null))).Payload);
        }

        public async Task<Commands.ResultCode> SetOversampleSettingsAsync(OversampleSettings newSettings)
        {
            // The settings object supplies its own wire encoding through ToBytes. This method only
            // wraps it and reads back the result byte.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.SetOversampleSettings,
                    newSettings.ToBytes()
                ))).Payload[0];
        }

        /// <summary>
        /// Get device information
        /// </summary>
        public async Task<ModuleInfo> GetInformationAsync()
        {
            // The information reply is parsed directly, with no one-byte error check.
            return new ModuleInfo((await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetModuleInfo,
                    null
                ),
            3)).Payload);
        }

        /// <summary>
        /// Get input channel information
        /// </summary>
        /// <param name="channel"></param>
        public async Task<InputChannel> GetInputChannelAsync(byte channel)
        {
            // The channel number is the only payload byte, and the entire reply is handed to
            // InputChannel.
            return new InputChannel((await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetInputChannelInfo,
                    new byte[] { channel }
                ),
            3)).Payload);
        }

        /// <summary>
        /// Gets the output channel information
        /// </summary>
        /// <param name="channel"></param>
        public async Task<OutputChannel> GetOutputChannelAsync(byte channel)
        {
            // Mirrors GetInputChannelAsync for output channels, with the same unchecked parsing.
            return new OutputChannel((await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetOutputChannelInfo,
                    new byte[] { channel }
                ),
            3)).Payload);
        }

        /// <summary>
        /// Gets a system date
        /// </summary>
        public async Task<DateTime?> GetDateAsync(Commands.DateRequest dateType)
        {
            // Sends the requested date type as one byte. A full reply holds a leading byte, a
            // two-byte year at offsets 1 and 2, then month, day, hour, minute and second at
            // offsets 3 to 7.
            byte[] payload = (await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetDates,
                    new byte[] { (byte)dateType }
                ),
            3)).Payload;

            // A single-byte payload is taken as a status code rather than a date. It is thrown
            // with that byte as the code and status Unintialised.
            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetDates, "GetDate", payload[0], PacketStatuses.Unintialised);
            }

            // BitConverter reads the year in the machine's byte order. This sits outside the try
            // block, so a payload of length 2 throws from here rather than returning null.
            ushort year = BitConverter.ToUInt16(payload, 1);

            try
            {
                // Invalid fields make the DateTime constructor throw, and the bare catch below
                // then returns null. An all-zero date, with year 0 and month 0, always lands here,
                // and so does a payload that ends before offset 7.
                DateTime date = new DateTime(year, (int)payload[3], (int)payload[4], (int)payload[5], (int)payload[6], (int)payload[7]);
                return date;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a system date
        /// </summary>
        public async Task<Commands.ResultCode> SetDateAsync(Commands.DateRequest dateType, DateTime? newValue)
        {
            // A null value is encoded through DateTime.MinValue first, and then bytes 1 to 7 of
            // the encoded data are zeroed. Byte 0 keeps whatever SetDates placed there.
            Commands.SetDates sd = new Commands.SetDates(dateType, newValue ?? DateTime.MinValue);
            // A cleared date is sent as all zeros, which GetDateAsync reads back as null.
            if (newValue == null)
                Array.Clear(sd.Data, 1, 7);


            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.SetDates,
                    sd.ToBytes()
                ),
                3)).Payload[0];
        }

        /// <summary>
        /// Sets the reading mode
        /// </summary>
        public async Task<Commands.ResultCode> SetReadingModeAsync(ReadingMode mode)
        {
            // The reading mode travels as a single enum byte, and the reply's first byte is the
            // result code.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.SetReadingMode,
                    new byte[] { (byte)mode }
                ),
            3)).Payload[0];
        }

        /// <summary>
        /// Get reading for output channel
        /// </summary>
        public async Task<byte> GetOutputAsync(byte outputChannel)
        {
            // The reply carries two bytes: the first is the channel number and the second is the
            // value returned. A reply shorter than two bytes throws when it is indexed.
            ModuleReply reply = (await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetOutput,
                    new byte[] { outputChannel }
                ),
            3));

            byte channel = reply.Payload[0];
            return reply.Payload[1];
        }

        /// <summary>
        /// Set reading for output channel
        /// </summary>
        public async Task<Commands.ResultCode> SetOutputAsync(byte outputChannel, byte value)
        {
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.SetOutput,
                    new byte[] { outputChannel, value }
                ),
            3)).Payload[0];
        }

        /// <summary>
        /// Set the device's address
        /// A new instance of this class is required to reporbe, or alternatively, 
        /// send a different conenction type to Open()
        /// </summary>
        /// <param name="newAddress"></param>
        public async Task<Commands.ResultCode> SetAddressAsync(byte newAddress)
        {
            // The first reply byte is kept as a raw byte so it can be compared with 0 before it is
            // cast.
            byte result = (await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.SetAddress,
                    new byte[] { newAddress }
                ),
             3)).Payload[0];

            // Address changes only when the device answers 0. Any other result leaves Address, and
            // so ConnectionIdentifier, unchanged.
            if (result == 0)
            {
                Address = newAddress;
            }

            return (Commands.ResultCode)result;
        }

        /// <summary>
        /// Get a reading for an input channel
        /// </summary>
        public async Task<Reading> GetReadingAsync(byte channel, ReadingType flags)
        {
            // Sends the channel and the reading-type flags. A one-byte reply is thrown as a status
            // code, and any longer reply is parsed into a Reading.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetReading,
                    new byte[] { channel, (byte)flags }
                ),
            3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetReading, "GetReading", payload[0], PacketStatuses.Unintialised);
            }

            return new Reading(reply.Payload);
        }

        /// <summary>
        /// Set a reading for an input channel
        /// </summary>
        public async Task<Commands.ResultCode> SetReadingAsync(byte channel, ReadingType flags, Reading reading)
        {
            // Gathers one float for each selected field in a fixed order: LinU, LinF, ADC,
            // Filtered, Min, Max. For example, flags LinU|Max produce the list [LinU, Max].
            // SetReading receives both the flags and this list.
            List<float> readingList = new List<float>();

            if ((flags & ReadingType.LinU) != 0)
            {
                readingList.Add(reading.LinU);
            }

            if ((flags & ReadingType.LinF) != 0)
            {
                readingList.Add(reading.LinF);
            }

            // The ADC value is added only when both the LinA and ADC flags are set. With only one
            // of them set, no value is added for this position.
            if (((flags & ReadingType.LinA) != 0 &&
                (flags & ReadingType.ADC) != 0))
            {
                readingList.Add(reading.ADC);
            }

            if ((flags & ReadingType.FilteredADC) != 0)
            {
                readingList.Add(reading.Filtered);
            }

            if ((flags & ReadingType.Min) != 0)
            {
                readingList.Add(reading.Min);
            }

            if ((flags & ReadingType.Max) != 0)
            {
                readingList.Add(reading.Max);
            }

            // The channel status byte from the supplied reading is sent along with the flags and
            // the collected values.
            Commands.SetReading sr = new Commands.SetReading(channel, flags, reading.ChannelStatus.ByteValue, readingList);

            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.SetReading,
                    sr.ToBytes()
                ),
            3)).Payload[0];
        }

        /// <summary>
        /// Reset channel min/max
        /// </summary>
        public async Task<Commands.ResultCode> ResetMinMaxAsync(byte channel)
        {
            // Resets min/max for one channel, sent as a single byte. The reply's first byte is the
            // result.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.ResetMinMax,
                    new byte[] { channel }
                ),
            3)).Payload[0];
        }

        /// <summary>
        /// Reset device lifetime stats
        /// </summary>
        /// <param name="type"></param>
        /// <param name="channel"></param>
        /// <param name="maxlife"></param>
        public async Task<Commands.ResultCode> ResetLifeTimeAsync(DeviceTypeCode type, byte channel, uint maxlife = 0)
        {
            // maxlife defaults to 0 when the caller omits it. The ResetLifetime object builds the
            // payload from the type, channel and maxlife.
            Commands.ResetLifetime resetLife = new Commands.ResetLifetime(type, channel, maxlife);
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.ResetLifetime,
                    resetLife.ToBytes()
                ),
            3)).Payload[0];
        }

        /// <summary>
        /// Get lifetime stats from the device
        /// </summary>
        /// <param name="code"></param>
        /// <param name="channel"></param>
        public async Task<Lifetimes> GetLifeTimesAsync(DeviceTypeCode code, byte channel)
        {
            // The device type code and the channel form a two-byte request. A one-byte reply is
            // thrown as a status code, and any longer reply becomes a Lifetimes object.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.ReadLifetimes,
                    new byte[] { (byte)code, channel }
                ),
            3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.ReadLifetimes, "GetLifeTimes", payload[0], PacketStatuses.Unintialised);
            }

            return new Lifetimes(reply.Payload);
        }

        public async Task<Commands.ResultCode> UnlockConfigAsync(ulong unlockCode)
        {
            // BitConverter turns the 64-bit code into 8 bytes in the machine's byte order, and
            // those bytes are the entire payload.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.UnlockConfig,
                    BitConverter.GetBytes(unlockCode)),
                3)).Payload[0];
        }

        public byte ResetCurve = 255;

        /// <summary>
        /// Set a lookup table
        /// </summary>
        /// <param name="table"></param>
        public async Task<Commands.ResultCode> SetLookupTableAsync(LookupTable table)
        {
            // The whole table is serialised by LookupTable.ToBytes and sent under the SetCurve
            // command code.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetCurve,
                                  table.ToBytes()),
                3
                )).Payload[0];
        }

        /// <summary>
        /// Get lookup table status
        /// </summary>
        /// <param name="tableId"></param>
        public async Task<LookupTableStatus> GetLookupTableStatusAsync(byte tableId)
        {
            // Uses the same GetCurve code as GetLookupTableAsync. Here the second byte is fixed at
            // 255 instead of a column number, and the reply is parsed as a status record rather
            // than as a table.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.GetCurve,
                    new byte[] { tableId, 255 }
                ),
            3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetCurve, "GetTableStatus", payload[0], PacketStatuses.Unintialised);
            }

            return new LookupTableStatus(reply.Payload);
        }

        /// <summary>
        /// Get a lookup table
        /// </summary>
        /// <param name="tableNumber"></param>
        /// <param name="columnNo"></param>
        public async Task<LookupTable> GetLookupTableAsync(byte tableNumber, byte columnNo)
        {
            // The table number and the column number select what GetCurve returns. A one-byte
            // reply is treated as a status code.
            ModuleReply reply =
               await SendAndReceiveAsync(
                  new ModuleCommand(
                     Commands.CommandCode.GetCurve,
                     new byte[] { tableNumber, columnNo }
                  ),
               3
            );

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetCurve, "GetLookupTable", payload[0], PacketStatuses.Unintialised);
            }

            return new LookupTable(reply.Payload);
        }

        /// <summary>
        /// Sets the module info
        /// </summary>
        /// <param name="moduleType"></param>
        /// <param name="serial"></param>
        /// <param name="pn"></param>
        /// <returns></returns>
        public async Task<Commands.ResultCode> SetModuleInfoAsync(ModuleType moduleType, string serial, string pn)
        {
            // SetModuleInfo encodes the module type, serial and part-number strings into the
            // payload.
            Commands.SetModuleInfo smInfo = new Commands.SetModuleInfo(moduleType, serial, pn);

            return (Commands.ResultCode)(await SendAndReceiveAsync(
                 new ModuleCommand(
                    Commands.CommandCode.SetModuleInfo,
                    smInfo.ToBytes()
                 ),
            3)).Payload[0];
        }

        /// <summary>
        /// Write an input channel
        /// </summary>
        /// <param name="inputChannel"></param>
        /// <returns></returns>
        public async Task<Commands.ResultCode> SetInputChannelInfoAsync(InputChannel inputChannel)
        {
            // The channel object carries its own identity and fields in ToBytes, so no separate
            // channel argument is needed.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                  new ModuleCommand(
                     Commands.CommandCode.SetInputChannelInfo,
                     inputChannel.ToBytes()
                  ),
            3)).Payload[0];
        }

        /// <summary>
        /// Write an output channel
        /// </summary>
        /// <param name="outputChannel"></param>
        /// <returns></returns>
        public async Task<Commands.ResultCode> SetOutputChannelInfoAsync(OutputChannel outputChannel)
        {
            // Output-channel counterpart of SetInputChannelInfoAsync, using the same
            // serialise-and-read-result pattern.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
               new ModuleCommand(
                  Commands.CommandCode.SetOutputChannelInfo,
                  outputChannel.ToBytes()
               ),
            3)).Payload[0];

        }

        /// <summary>
        /// Get device statistics
        /// </summary>
        /// <returns></returns>
        public async Task<Statistics> GetStatisticsAsync()
        {
            // This request has no payload. A one-byte reply is treated as a status code, and
            // anything longer is parsed as Statistics.
            ModuleReply reply = await SendAndReceiveAsync(
               new ModuleCommand(
                  Commands.CommandCode.GetStatistics,
                  null
               ),
            3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetStatistics, "GetStatistics", payload[0], PacketStatuses.Unintialised);
            }

            return new Statistics(reply.Payload);
        }

        /// <summary>
        /// Get technical channel information
        /// </summary>
        /// <returns></returns>
        public async Task<InfoPage> GetInputChannelInfoTechnicalAsync(byte ch, InfoPageType pageType)
        {
            // The channel and the page type are sent as two bytes. The same page type then tells
            // InfoPage.CreateFromBytes how to read the reply.
            ModuleReply reply = await SendAndReceiveAsync(
               new ModuleCommand(
                  Commands.CommandCode.GetInputChannelInfoTechnical,
                  new byte[] { ch, (byte)pageType }
               ),
            3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetInputChannelInfoTechnical, "GetStatistics", payload[0], PacketStatuses.Unintialised);
            }

            // Parsing depends on pageType matching the page the device actually returned.
            return InfoPage.CreateFromBytes(pageType, reply.Payload);
        }

        /// <summary>
        /// Write technical channel information 
        /// </summary>
        /// <returns></returns>
        public async Task<Commands.ResultCode> SetInputChannelInfoTechnicalAsync(InfoPage page)
        {
            // The page serialises itself through ToBytes, and this method reads back the result
            // byte.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(
                    Commands.CommandCode.SetInputChannelInfoTechnical,
                    page.ToBytes()),
                3)).Payload[0];
        }

        public async Task<CalibrationLimits> GetCalibrationLimitsAsync(byte ch)
        {
            // The channel is the single request byte. A one-byte reply is thrown as a status code.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetCalibrationLimits,
                                  new byte[] { ch }),
            3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetCalibrationLimits, "GetCalibrationLimits", payload[0], PacketStatuses.Unintialised);
            }

            return new CalibrationLimits(reply.Payload);
        }

        public async Task<Commands.ResultCode> SetCalibrationLimitsAsync(byte ch, CalibrationLimits limits)
        {
            // The caller's limits object is changed here, because its Channel is overwritten with
            // ch before serialising. The caller sees that change after the call.
            limits.Channel = ch;
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetCalibrationLimits, limits.ToBytes()),
                3)).Payload[0];
        }

        public async Task<Commands.CalibrationRecord> GetCalibrationAsync(byte channel, Commands.Calflags flags)
        {
            // Sends the channel and the calibration flags. A reply longer than one byte is parsed
            // by CalibrationRecord.CreateFromGetResponse.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetCalibration,
                                  new byte[] { channel, (byte) flags }),
                3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetCalibration, "GetCalibration", payload[0], PacketStatuses.Unintialised);
            }

            return Commands.CalibrationRecord.CreateFromGetResponse(reply.Payload);
        }

        public async Task<Commands.ResultCode> SetCalibrationAsync(byte channel, Commands.Calflags flags, Commands.CalibrationRecord record)
        {
            // SetCalibration combines the flags, the channel and the record into one payload.
            Commands.SetCalibration sc = new Commands.SetCalibration(flags, channel, record);
            return (Commands.ResultCode)((await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetCalibration,
                                  sc.ToBytes()), 3)).Payload[0]);
        }

        public async Task<Commands.ResultCode> CalibrateChannelAsync(byte channelId, Commands.CalibrateCommand command, DateTime? timeStamp = null, float? spanTarget = null)
        {
            // Packs the loose arguments into a CalibrateChannel object and delegates to the
            // overload that sends it. Omitted timeStamp and spanTarget stay null.
            return await CalibrateChannelAsync(new Commands.CalibrateChannel(channelId, command, timeStamp, spanTarget));
        }

        public async Task<Commands.ResultCode> SetCompensationAsync(byte index, float value)
        {
            // SetCompensation encodes the index and the float value for the wire.
            Commands.SetCompensation sc = new Commands.SetCompensation(index, value);
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetCompensation,
                                  sc.ToBytes()),
              3
          )).Payload[0];
        }

        public async Task<float> GetCompensation(byte index)
        {
            // Requests the compensation value at the given index. A one-byte reply is treated as a
            // status code.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetCompensation,
                                  new byte[] { index }),
                3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(Commands.CommandCode.GetCompensation, "GetCompensation", payload[0], PacketStatuses.Unintialised);
            }

            // The value is read as a float from the first four payload bytes, in the machine's
            // byte order.
            return BitConverter.ToSingle(payload, 0);
        }

        /// <summary>
        /// Perform an auto calibration cycle, with an optional time stamp.
        /// </summary>
        /// <returns></returns>
        public async Task<Commands.ResultCode> CalibrateChannelAsync(Commands.CalibrateChannel arguments)
        {
            // Sends a prepared CalibrateChannel command. Both CalibrateChannelAsync overloads end
            // here.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.CalibrateChannel,
                                  arguments.ToBytes()),
              3
          )).Payload[0];
        }

        public async Task<BulbControlParameters> GetModuleParameters()
        {
            // No payload is sent. A one-byte reply is thrown as a status code, and anything longer
            // is parsed as BulbControlParameters.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetModuleParameters, null),
                3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetModuleParameters, "GetModuleParameters", payload[0], PacketStatuses.Unintialised);
            }

            return new BulbControlParameters(payload);
        }

        public async Task<Commands.ResultCode> SetModuleParametersAsync(BulbControlParameters parameters)
        {
            // The parameter object serialises itself, and the first reply byte is the result.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetModuleParameters,
                                  parameters.ToBytes()),
              3
          )).Payload[0];
        }

        public async Task<List<byte>> GetDigipotValuesAsync()
        {
            // A one-byte reply is treated as a status code, so the device must report at least two
            // values for this call to return a list.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetDigipotValue,
                                  null),
                3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(Commands.CommandCode.GetDigipotValue, "GetDigipotValues", payload[0], PacketStatuses.Unintialised);
            }

            List<byte> values = new List<byte>();

            // Each payload byte becomes one list entry, in reply order.
            foreach (var pot in payload)
            {
                values.Add(pot);
            }

            return values;

        }

        public async Task<Commands.ResultCode> SetDigipotValuesAsync(List<byte> potValues)
        {
            // The list is sent as raw bytes in list order, which matches the shape that
            // GetDigipotValuesAsync returns.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetDigipotValue,
                                  potValues.ToArray()),
                3
            )).Payload[0];
        }

        public async Task<List<ushort>> GetADCReadingsAsync()
        {
            // No payload is sent. A one-byte reply is thrown as a status code.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetADCReadings,
                                  null),
                3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(Commands.CommandCode.GetADCReadings, "GetADCReadings", payload[0], PacketStatuses.Unintialised);
            }

            List<ushort> values = new List<ushort>();

            // Reads consecutive two-byte unsigned values in the machine's byte order. For example,
            // a 6-byte payload yields 3 readings. The loop expects an even payload length.
            for (int i = 0; i < payload.Length; i += 2)
            {
                values.Add(BitConverter.ToUInt16(payload, i));
            }

            return values;
        }

        public async Task<OutputCalibration> GetOutputCalibrationAsync(byte ch)
        {
            // The channel is the only request byte. A reply longer than one byte is parsed as
            // OutputCalibration.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetOutputCalibration,
                                  new byte[] { ch }),
                3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetOutputCalibration, "GetOutputCalibration", payload[0], PacketStatuses.Unintialised);
            }

            return new OutputCalibration(payload);
        }

        public async Task<Commands.ResultCode> SetOutputCalibrationAsync(byte ch, OutputCalibration calibration)
        {
            // Only the OutputCal part of the calibration object is sent, together with the
            // channel.
            Commands.SetOutputCalibration sc = new Commands.SetOutputCalibration(ch, calibration.OutputCal);
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetOutputCalibration,
                                  sc.ToBytes()),
              3
          )).Payload[0];
        }

        public async Task<ProtocolVersion> GetProtocolVersionAsync()
        {
            // A one-byte reply is thrown as a status code, and a longer reply is parsed as
            // ProtocolVersion.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetProtocolVersion,
                                  null),
                3);

            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetProtocolVersion, "ProtocolVersion", payload[0], PacketStatuses.Unintialised);
            }

            return new ProtocolVersion(payload);
        }

        public async Task<byte[]> ReadModuleMemory(uint address, ushort bytes)
        {
            // The address and the byte count are packed by ReadMemoryRequest. The raw payload is
            // returned with no length check, so a one-byte status reply comes back as a one-byte
            // array.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.ReadModuleMemory,
                                  new ReadMemoryRequest(address, bytes).ToBytes()),
                3);

            return reply.Payload;
        }

        public async Task<Commands.FirmwareVersion> GetFirmwareVersionAsync()
        {
            // Relies on the default of 3 retries. A one-byte reply is treated as a status code.
            ModuleReply reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.GetFirmwareVersion,
                                  null));
            byte[] payload = reply.Payload;

            if (payload.Length == 1)
            {
                throw new ModuleCommunicationsException(CC.GetFirmwareVersion, "FirmwareVersion", payload[0], PacketStatuses.Unintialised);
            }

            return new Commands.FirmwareVersion(payload);
        }

        public async Task<Commands.ResultCode> EraseFlashAsync()
        {
            // SetReadTimeout returns the previous timeout, which is kept so it can be put back.
            int oldTimeout = transport.SetReadTimeout(5000); // This command can take longer than typical commands.
            // A single attempt is made, because retries is 1.
            var reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.EraseFlash, null), 1);
            // Puts back the earlier timeout once a reply has been returned. The following commands
            // then use the previous timeout again.
            transport.SetReadTimeout(oldTimeout);
            return (Commands.ResultCode)reply.Payload[0];
        }

        public async Task<Commands.ResultCode> BeginFirmwareUpdateAsync(uint crc, ushort expectedBlockQty)
        {
            // BeginFirmwareUpdate encodes the CRC and the expected block count into the payload.
            Commands.BeginFirmwareUpdate bfu = new Commands.BeginFirmwareUpdate(crc, expectedBlockQty);
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.BeginFirmwareUpdate, bfu.ToBytes()), 3)).Payload[0];
        }

        public async Task<Commands.ResultCode> SetNextBlockAddressAsync(uint address)
        {
            // The flash address becomes 4 bytes in the machine's byte order.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.SetNextFlashWriteAddress, BitConverter.GetBytes(address)), 3)).Payload[0];
        }

        public async Task<Commands.ResultCode> WriteFlashAsync(ushort blockNumber, ushort blockSize, byte[] data)
        {
            // The payload sent is writeCmd.Data, built from the block number, block size and data.
            Commands.WriteFlash writeCmd = new Commands.WriteFlash(blockNumber, blockSize, data);

            // The longer timeout covers every attempt of this write, up to three. Each attempt may
            // wait up to 5000 ms for a reply.
            int oldTimeout = transport.SetReadTimeout(5000); // This command can take longer than typical commands.
            var reply = await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.WriteFlash, writeCmd.Data), 3);
            transport.SetReadTimeout(oldTimeout);

            return (Commands.ResultCode)reply.Payload[0];
        }

        public async Task<Commands.ResultCode> VerifyFirmwareUpdateAsync()
        {
            // Sends VerifyFlash with no payload and returns the first reply byte as the result.
            return (Commands.ResultCode)(await SendAndReceiveAsync(
                new ModuleCommand(Commands.CommandCode.VerifyFlash, null), 3)).Payload[0];
        }

        public async Task<BatteryGeneralParams> GetBatteryGeneralParams()
        {
            // Each battery getter wraps a battery sub-command in the ExtendedCmd command code and
            // parses the whole reply. None of them applies the one-byte error check.
            BatteryBasicRequest command = new BatteryBasicRequest(Commands.BatteryCommand.ReadGeneralParameters);

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            return new BatteryGeneralParams(reply.Payload);
        }

        public async Task<BatteryResult> SetBatteryGeneralParams(DateTime manufacture, DateTime rtc, String serial)
        {
            // The parameter object itself is serialised as the request. Its reply is read as a
            // BatteryBasicResponse and only its Result is returned.
            BatteryGeneralParams command = new BatteryGeneralParams() { ManufactureDate = manufacture, RealTimeClock = rtc, Serial = serial };

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            var result = new BatteryBasicResponse(reply.Payload);
            return result.Result;
        }

        public async Task<BatteryParams> GetBatteryParams()
        {
            BatteryBasicRequest command = new BatteryBasicRequest(Commands.BatteryCommand.ReadBatteryParameters);

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            return new BatteryParams(reply.Payload);
        }

        public async Task<BatteryResult> SetBatteryParams(uint capacity, uint charge, uint discharge)
        {
            // Works the same way as SetBatteryGeneralParams: the settings object is the request
            // body, and the basic response carries the result.
            BatteryParams command = new BatteryParams() { Capacity = capacity, ChargeVThreshold = charge, DischargeVThreshold = discharge };

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            var result = new BatteryBasicResponse(reply.Payload);
            return result.Result;
        }

        public async Task<BatteryPeripheralsParams> GetBatteryPeripheralsParams()
        {
            BatteryBasicRequest command = new BatteryBasicRequest(Commands.BatteryCommand.ReadPeripheralsParameters);

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            return new BatteryPeripheralsParams(reply.Payload);
        }

        public async Task<BatteryResult> SetBatteryPeripheralsParams(uint draw, uint consumption, uint sleep)
        {
            // Command is set explicitly to WritePeripheralsParameters on the object before it is
            // serialised.
            BatteryPeripheralsParams command = new BatteryPeripheralsParams() { Command = Commands.BatteryCommand.WritePeripheralsParameters, DrawTreshold = draw, Consumption = consumption, SleepMode = sleep };

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            var result = new BatteryBasicResponse(reply.Payload);
            return result.Result;
        }

        public async Task<BatteryMonitoringParams> GetBatterMonitoringParams()
        {
            BatteryBasicRequest command = new BatteryBasicRequest(Commands.BatteryCommand.ReadMonitoringParameters);

            // Requests the monitoring parameters sub-command and parses the full reply payload.
            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            return new BatteryMonitoringParams(reply.Payload);
        }

        public async Task<BatteryMonitoringParams_All> GetBatteryMonitoringParams_All()
        {
            // Same pattern as GetBatterMonitoringParams, with the ReadMonitoringParametersAll
            // sub-command and its own parser.
            BatteryBasicRequest command = new BatteryBasicRequest(Commands.BatteryCommand.ReadMonitoringParametersAll);

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            return new BatteryMonitoringParams_All(reply.Payload);
        }

        public async Task<BatteryStats> GetBatteryStatistics()
        {
            // Statistics come back through ExtendedCmd and are parsed without a length check.
            BatteryBasicRequest command = new BatteryBasicRequest(Commands.BatteryCommand.ReadStatistics);

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            return new BatteryStats(reply.Payload);
        }

        public async Task<BatteryResult> SetBatteryRTC(DateTime rtc)
        {
            // Only the real-time clock is set on the object before it is serialised. The result is
            // read from the basic response.
            BatteryRTC command = new BatteryRTC() { RealTimeClock = rtc };

            ModuleReply reply = await SendAndReceiveAsync(new ModuleCommand(Commands.CommandCode.ExtendedCmd, command.ToBytes()), 3);

            var result = new BatteryBasicResponse(reply.Payload);
            return result.Result;
        }

        /// <summary>
        /// A semaphore with one slot guards the transport for each instance. Separate instances
        /// sharing one transport do not share this lock.
        /// </summary>
        private readonly SemaphoreSlim commsLock = new SemaphoreSlim(1, 1);
    }
}
