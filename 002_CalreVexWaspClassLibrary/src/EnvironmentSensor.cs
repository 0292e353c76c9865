/*
 * Decodes environment sensor pages after the shared base parsing. The first payload byte selects
 * the page: page 0 raises GeneralInfoEvent, page 1 raises TemperatureEvent in the current Unit,
 * and any other page goes to ParseCommonDataPages. When a synchronization context is set, the
 * events are posted to it asynchronously; otherwise they fire on the parsing thread.
 */
using System;

namespace CalreVex.WaspClassLibrary
{
    public class EnvironmentSensor : AntDevice
    {
        public enum Units
        {
            Celsius = 0,
            Fahrenheit,
            Kelvin
        }

        private enum DataPages
        {
            GeneralInfo = 0x00,
            Temperature = 0x01
        }

        internal EnvironmentSensor(System.Threading.SynchronizationContext ctx, AntData antData)
            : base(ctx, antData)
        {
            // Celsius leaves decoded temperatures as they arrive; Fahrenheit or Kelvin makes
            // TemperatureEventArgs convert them.
            Unit = Units.Celsius;
        }

        public event EventHandler<TemperatureEventArgs> TemperatureEvent;
        public event EventHandler<GeneralInfoEventArgs> GeneralInfoEvent;

        public override void Parse(AntData antData)
        {
            base.Parse(antData);
            switch ((DataPages)antData.Payload[0])
            {
                case DataPages.GeneralInfo:
                    // Copying the delegate first means a subscriber removed after the null check
                    // cannot cause a call on null.
                    var handler1 = GeneralInfoEvent;
                    if (handler1 != null)
                    {
                        if (syncCtx != null)
                            syncCtx.Post(_ => { handler1(this, new GeneralInfoEventArgs(antData)); }, null);
                        else
                            handler1(this, new GeneralInfoEventArgs(antData));
                    }
                    break;

                case DataPages.Temperature:
                    var handler2 = TemperatureEvent;
                    if (handler2 != null)
                    {
                        // The args are built inside the posted callback, so Unit is read when the
                        // callback runs, not when the page arrived.
                        if (syncCtx != null)
                            syncCtx.Post(_ => { handler2(this, new TemperatureEventArgs(antData, Unit)); }, null);
                        else
                            handler2(this, new TemperatureEventArgs(antData, Unit));
                    }
                    break;

                default:
                    ParseCommonDataPages(antData);
                    break;
            }
        }

        public Units Unit { get; set; }
    }
}
