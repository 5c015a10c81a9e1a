/*
 * Runs SysCheck commands against a TEDS device on one board channel. Every public method opens a
 * TEDS session on the channel, scans it, takes one result from the supplied callback and checks
 * it. If the scan succeeded with a known family, the method hands that family to the shared
 * TedsAcquisition. It also passes callbacks that take data and run commands on the same channel.
 * The session is closed in a finally block, so StopTeds runs whether the command succeeds or
 * throws.
 */
namespace SharedMicPowerModule
{
    using DalleVex.Om;
    using DalleVex.Om.Acquisitions;
    using DalleVex.Om.PpcLib.Modules;
    using DalleVex.TEDS;
    using System;
    using System.Collections.Generic;

    public class SysCheckOperations
    {
        /// <summary>
        /// Opens, scans, runs and stops TEDS sessions; each public method drives it and closes its
        /// own session.
        /// </summary>
        private readonly ITedsDataModule _tedsModule;
        /// <summary>
        /// Yields the next TEDS result; it is read once after each scan and also passed on so the
        /// acquisition can read the replies to the commands it runs.
        /// </summary>
        private readonly Func<TedsDataEventArgs> _takeTedsData;
        /// <summary>
        /// Created once in the constructor and reused by every call on this instance.
        /// </summary>
        private readonly TedsAcquisition _tedsAcq;

        public SysCheckOperations(ITedsDataModule tedsModule, Func<TedsDataEventArgs> takeTedsData)
        {
            _tedsModule = tedsModule;
            _takeTedsData = takeTedsData;
            _tedsAcq = new TedsAcquisition();
        }

        /// <summary>
        /// Checks that a SysCheck mic is connected to the given channel.
        /// </summary>
        public bool VerifySysCheckMicConnected(int channel)
        {
            // Any exception, including a failed scan, is swallowed by the empty catch below, so
            // the method reports false instead of throwing.
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                // The scan result supplies the device family that every later acquisition call
                // needs, so the scan has to come first.
                var result = _takeTedsData();

                // A failed run or a family of none means no usable device answered on the channel;
                // throwing here lands in the catch below and yields false.
                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // Verification is turned off here because the next line checks the returned
                // SysCheck data explicitly.
                var readResult = _tedsAcq.ReadUserData(result.Family, verifySysCheck: false, takeTeds: _takeTedsData,
                        runTeds: data => _tedsModule.TedsRun(channel, data));

                return _tedsAcq.VerifySysCheckMicFromUserData(readResult.SysCheckData);
            }
            catch (Exception)
            { }
            finally
            {
                // Runs on success, failure and swallowed exceptions alike, so the session on the
                // channel is closed before returning.
                _tedsModule.StopTeds();
            }

            // Reached only when an exception was caught, since the try returns on every other
            // path.
            return false;
        }

        /// <summary>
        /// Start reading environment values.
        /// </summary>
        /// <param name="sineFreq"> 0 -> No sine frequency, >0 -> Frequency to be played </param>
        public void StartReadEnv(int channel, int sineFreq = 0)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // A sineFreq of 0 requests no sine; a positive value is the frequency to play,
                // passed through unchanged.
                _tedsAcq.SysCheckStartReadEnv(result.Family, _takeTedsData, data => _tedsModule.TedsRun(channel, data), sineFreq);
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public SysCheckEnvValues ReadEnvParamsFromData(int channel)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // Unlike StartReadEnv, this returns the values; a bad scan reaches the caller as
                // an exception after the session is stopped.
                return _tedsAcq.SysCheckGetEnvValues(result.Family, takeTeds: _takeTedsData,
                        runTeds: data => _tedsModule.TedsRun(channel, data));
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public SysCheckEnvValues ReadEnv(int channel, int sineFreq = 0)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // This is the only call that also passes start and stop callbacks, letting the
                // acquisition reopen and close the session on the same channel during the read;
                // the finally still calls StopTeds afterwards.
                return _tedsAcq.SysCheckReadEnv(result.Family, startTeds: () => _tedsModule.StartTeds(channel), stopTeds: _tedsModule.StopTeds,
                        takeTeds: _takeTedsData, runTeds: data => _tedsModule.TedsRun(channel, data), sineFreq: sineFreq);
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public void EnableLed(int channel, int redTime, int greenTime, int blueTime)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // The three times are passed through unchanged, so their units and ranges are
                // whatever SysCheckEnableLed accepts.
                _tedsAcq.SysCheckEnableLed(result.Family, redTime, greenTime, blueTime,
                    takeTeds: _takeTedsData, runTeds: data => _tedsModule.TedsRun(channel, data));
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public void SetRefValue(int channel, string refType, string refValue)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // Writes one reference entry by its type name and text value; the tuple overload
                // below writes several entries within one session.
                _tedsAcq.SysCheckSetRefValue(result.Family, refType, refValue, _takeTedsData, data => _tedsModule.TedsRun(channel, data));
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public void SetRefValues(int channel, double refLevel, double refFreq, double refTemp, int refPressure)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // This overload takes typed level, frequency, temperature and pressure, and passes
                // the family after them rather than first.
                _tedsAcq.SysCheckSetRefValues(refLevel, refFreq, refTemp, refPressure, result.Family, _takeTedsData,
                    data => _tedsModule.TedsRun(channel, data));
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public void SetRefValues(int channel, IEnumerable<(string refType, string refValue)> refValues)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // All pairs go to the acquisition within one session, which avoids a scan per
                // value; an empty sequence still opens, scans and stops the session.
                _tedsAcq.SysCheckSetRefValues(result.Family, refValues, _takeTedsData, data => _tedsModule.TedsRun(channel, data));
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public string GetRefValue(int channel, string refType)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // Returns the text the acquisition reads back for refType.
                return _tedsAcq.SysCheckGetRefValue(result.Family, refType, _takeTedsData, data => _tedsModule.TedsRun(channel, data));
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public void EnableGen(int channel, bool enabled, int freq)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    throw new Exception(TedsUtils.SysCheckCommandError);
                }

                // enabled and freq go through unchanged to switch the generator on or off at that
                // frequency.
                _tedsAcq.SysCheckEnableGen(result.Family, enabled, freq, _takeTedsData, data => _tedsModule.TedsRun(channel, data));
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        public string ReadUserData(int channel)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    // Unlike the other commands, a failed scan here is not an error: the caller
                    // gets an empty string, while the finally still stops the session.
                    return string.Empty;
                }

                // verifySysCheck is true here, so the acquisition applies its own check while
                // reading, unlike the connection check above.
                var readResult = _tedsAcq.ReadUserData(result.Family, verifySysCheck: true, takeTeds: _takeTedsData,
                    runTeds: data => _tedsModule.TedsRun(channel, data));

                // Only the SysCheck part of the read result is returned, as raw text.
                return readResult.SysCheckData;
            }
            finally
            {
                _tedsModule.StopTeds();
            }
        }

        /// <summary>
        /// Read SysCheck values from the TEDS data.
        /// </summary>
        /// <param name="channel"> The board channel. </param>
        /// <param name="refValuesOnly"> Get reference values only. </param>
        /// <returns> All SysCheck values parsed to an easier to read structure. </returns>
        /// <exception cref="Exception"> When a SysCheck mic wasn't found in the specified channel. </exception>
        public IEnumerable<SysCheckValue> ReadSysCheckValues(int channel, bool refValuesOnly)
        {
            try
            {
                _tedsModule.StartTeds(channel);
                _tedsModule.TedsScan(channel);

                var result = _takeTedsData();

                if (result.Status != TedsDataEventArgs.RunStatus.Success || result.Family == TeDS.TEDS_FAMILY_NONE)
                {
                    // This path uses the mic-not-found message, matching the documented exception,
                    // instead of the command-error message the other methods throw.
                    throw new Exception(TedsUtils.SysCheckMicNotFound);
                }

                var readResult = _tedsAcq.ReadUserData(result.Family, verifySysCheck: true, takeTeds: _takeTedsData,
                    runTeds: data => _tedsModule.TedsRun(channel, data));

                // With refValuesOnly set, only reference values are requested from the parser;
                // otherwise all parsed values are returned.
                return _tedsAcq.ParseSysCheckValues(readResult.SysCheckData, refValuesOnly);
            }
            finally
            {
                // Runs before the caller receives the parsed values, so the channel's session is
                // closed on both success and failure.
                _tedsModule.StopTeds();
            }
        }
    }
}
