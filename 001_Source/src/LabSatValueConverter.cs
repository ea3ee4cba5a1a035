/*
 * WPF value converters that turn device state, enum values and durations into values for data
 * bindings. LabSatValueConverter builds a status label from a device's version and its power,
 * replay and record flags. EnumDescriptionConverter and ChannelModeConverter both rely on the
 * GetDescription extension on Enum, and ChannelModeConverter adds the channel band names taken
 * from the device's user configuration. Only SecondsTimeSpanConverter converts back; the others
 * throw NotSupportedException, so they suit one-way bindings only.
 */
using System;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Windows.Data;

namespace Melmevo.LabSat
{
    public class LabSatValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var sb = new StringBuilder();

            // Any value that is not an ILabSat, null included, produces an empty string rather
            // than null.
            if(value is ILabSat) {
                var labSat = (ILabSat) value;
                sb.Append("LabSat");

                // Version 1 gets no number, so a powered version 2 in replay only reads "LabSat 2
                // Replay", while an unpowered version 1 reads "LabSat Unpowered".
                if(labSat.Version > 1) {
                    sb.Append(" ");
                    sb.Append(labSat.Version);
                }

                // Being unpowered overrides both mode flags; a powered device with neither flag
                // set shows just "LabSat" plus any version number.
                if(!labSat.Powered) {
                    sb.Append(" Unpowered");
                } else if(labSat.Replay && labSat.Record) {
                    sb.Append(" Record and Replay");
                } else if(labSat.Replay) {
                    sb.Append(" Replay");
                } else if(labSat.Record) {
                    sb.Append(" Record");
                }
            }
            return sb.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class EnumDescriptionConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is Enum) {
                return ((Enum)value).GetDescription();
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            throw new NotSupportedException();
        }
    }

    public class SecondsTimeSpanConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // Numbers count as seconds, so 90 becomes the TimeSpan 00:01:30, and that TimeSpan
            // turns back into 90.0 as a double; any other type, null included, gives null.
            if (value is int || value is long || value is double) {
                return TimeSpan.FromSeconds(System.Convert.ToDouble(value));
            } else if (value is TimeSpan) {
                return ((TimeSpan)value).TotalSeconds;
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // The conversion is chosen by the type of the input, so calling Convert again goes the
            // opposite way: a TimeSpan from the target becomes seconds, and a number becomes a
            // TimeSpan.
            return Convert(value, targetType, parameter, culture);
        }
    }

    public class ChannelModeConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The first binding value is the mode enum and the second is the device; each as-cast
            // yields null on a type mismatch, which sends the call to the fallbacks in the else
            // branch.
            Enum enumVal = values[0] as Enum;
            ILabSat2 labsat = values[1] as ILabSat2;

            if ((enumVal != null) && (labsat != null))
            {
                string retString = enumVal.GetDescription();
                // An enum member with an empty description is hidden completely, even if it is one
                // of the modes handled below.
                if( string.IsNullOrEmpty(retString))
                {
                    return string.Empty;
                }

                // Band names come from the device's current user configuration, so if band A
                // describes itself as X, ChannelATwoBit is shown as "X (A) 2 bit".
                string chanABand = labsat.UserConfiguration.ChannelABand.GetDescription();
                string chanBBand = labsat.UserConfiguration.ChannelBBand.GetDescription();

                // At this point the enum must be a ChannelMode for this cast to succeed; modes
                // without a case keep their own description.
                switch ((ChannelMode)enumVal)
                {
                    case ChannelMode.ChannelAOneBitOnly:
                        retString = string.Format("{0} (A) 1 bit", chanABand);
                        break;
                    case ChannelMode.ChannelATwoBit:
                        retString = string.Format("{0} (A) 2 bit", chanABand);
                        break;

                    case ChannelMode.ChannelBOneBitOnly:
                        retString = string.Format("{0} (B) 1 bit", chanBBand);
                        break;
                    case ChannelMode.ChannelBTwoBit:
                        retString = string.Format("{0} (B) 2 bit", chanBBand);
                        break;

                    case ChannelMode.ChannelAAndChannelBOneBit:
                        retString = string.Format("{0} (A) and {1} (B) 1 bit", chanABand, chanBBand);
                        break;

                    case ChannelMode.ChannelAOneBitAndTwoChDio:
                        retString = string.Format("{0} (A) 1 bit + 2 channel DIO", chanABand);
                        break;

                }
                return retString;
            }
            else
            {
                // With no device, the plain enum description is shown; with no enum, an empty
                // string is shown.
                if (enumVal != null)
                {
                    return enumVal.GetDescription();
                }
                else
                {
                    return string.Empty;
                }          
            }            
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
