/*
 * Maps numeric manufacturer identifiers to display text. A nested enum gives each known identifier
 * a named member, and an EnumString attribute on each member carries its readable text. The
 * TypeConverter attribute on the enum attaches an EnumToStringConverter built for this enum, so
 * any code that asks System.ComponentModel for the enum's converter, such as a property grid or a
 * binding, gets that converter instead of the default enum converter. The enclosing class holds
 * nothing but the enum. Because the enum is internal, only this assembly can name it.
 */
using CalreVex.TypeConverters;
using System.ComponentModel;
namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// Has no fields or methods of its own, so callers reach the table as
    /// ManufacturerNames.AntMfrID. The class is public but its only member is internal, so other
    /// assemblies can see the class yet have nothing in it to use.
    /// </summary>
    public class ManufacturerNames
    {
        /// <summary>
        /// The converter is declared on the type rather than on each property. Every property of
        /// this enum type therefore picks it up through TypeDescriptor without needing its own
        /// attribute.
        /// </summary>
        [TypeConverter(typeof(EnumToStringConverter<AntMfrID>))]
        internal enum AntMfrID
        {
            /// <summary>
            /// No underlying type is given, so the members are int values. Casting any int to this
            /// enum always succeeds, even for a number that has no member. Zero is the enum's
            /// default value, so an uninitialized field of this type reads as this member.
            /// </summary>
            [EnumString("Unknown")]
            Unknown = 0,
            /// <summary>
            /// Each member pairs an explicit number with display text. A cast from a raw number
            /// matches on the number only, so changing a number remaps every value already stored
            /// or received. Editing the string changes only what is shown.
            /// </summary>
            [EnumString("Garmin")]
            Garmin = 1,
            /// <summary>
            /// The display text need not match the identifier. Here the text has spaces and a model
            /// name, while the identifier uses underscores. ToString returns the identifier, so
            /// code that needs the text must read the attribute or go through the converter.
            /// </summary>
            [EnumString("Garmin FR405 ANTFS")]
            Garmin_Fr405_Antfs = 2,
            [EnumString("Zephyr")]
            Zephyr = 3,
            [EnumString("Dayton")]
            Dayton = 4,
            [EnumString("IDT")]
            Idt = 5,
            [EnumString("SRM")]
            Srm = 6,
            [EnumString("QUARQ")]
            Quarq = 7,
            [EnumString("IBIKE")]
            Ibike = 8,
            [EnumString("Saris")]
            Saris = 9,
            [EnumString("Spark HK")]
            Spark_Hk = 10,
            [EnumString("Tanita")]
            Tanita = 11,
            [EnumString("Echowell")]
            Echowell = 12,
            [EnumString("Dynastream OEM")]
            Dynastream_Oem = 13,
            [EnumString("Nautilus")]
            Nautilus = 14,
            [EnumString("Dynastream")]
            Dynastream = 15,
            [EnumString("Timex")]
            Timex = 16,
            [EnumString("Metrigear")]
            Metrigear = 17,
            [EnumString("Xelic")]
            Xelic = 18,
            [EnumString("Beurer")]
            Beurer = 19,
            [EnumString("Cardiosport")]
            Cardiosport = 20,
            /// <summary>
            /// Display text can hold characters such as an ampersand or periods, which an
            /// identifier cannot contain and so has to spell out in words.
            /// </summary>
            [EnumString("A & D")]
            A_And_D = 21,
            [EnumString("HMM")]
            Hmm = 22,
            [EnumString("Suunto")]
            Suunto = 23,
            [EnumString("Thita Elektronik")]
            Thita_Elektronik = 24,
            [EnumString("G.Pulse")]
            Gpulse = 25,
            [EnumString("Clean Mobile")]
            Clean_Mobile = 26,
            [EnumString("Pedal Brain")]
            Pedal_Brain = 27,
            [EnumString("Peaksware")]
            Peaksware = 28,
            [EnumString("Saxonar")]
            Saxonar = 29,
            [EnumString("Lemond Fitness")]
            Lemond_Fitness = 30,
            [EnumString("Dexcom")]
            Dexcom = 31,
            [EnumString("Wahoo Fitness")]
            Wahoo_Fitness = 32,
            [EnumString("Octane Fitness")]
            Octane_Fitness = 33,
            [EnumString("Archinoetics")]
            Archinoetics = 34,
            [EnumString("The Hurt Box")]
            The_Hurt_Box = 35,
            [EnumString("Citizen Systems")]
            Citizen_Systems = 36,
            [EnumString("Magellan")]
            Magellan = 37,
            [EnumString("Osynce")]
            Osynce = 38,
            [EnumString("Holux")]
            Holux = 39,
            [EnumString("Concept2")]
            Concept2 = 40,
			// NOTE: 41 is not defined
            [EnumString("One Giant Leap")]
            One_Giant_Leap = 42,
            /// <summary>
            /// 41 has no member, so casting 41 gives a value that Enum.IsDefined rejects and whose
            /// ToString returns "41". No EnumString text exists for it in this table.
            /// </summary>
            [EnumString("Ace Sensor")]
            Ace_Sensor = 43,
            [EnumString("Brim Brothers")]
            Brim_Brothers = 44,
            [EnumString("Xplova")]
            Xplova = 45,
            [EnumString("Perception Digital")]
            Perception_Digital = 46,
            [EnumString("bf1systems")]
            Bf1Systems = 47,
            [EnumString("Pioneer")]
            Pioneer = 48,
            [EnumString("Spantec")]
            Spantec = 49,
            [EnumString("Metalogics")]
            Metalogics = 50,
            /// <summary>
            /// The display text starts with a digit while the identifier spells the number out,
            /// because a C# identifier cannot begin with a digit.
            /// </summary>
            [EnumString("4IIIIS")]
            Four_iiiis = 51,
            [EnumString("Seiko Epson")]
            Seiko_Epson = 52,
            [EnumString("Seiko Epson OEM")]
            Seiko_Epson_Oem = 53,
            [EnumString("IFor Powell")]
            Ifor_Powell = 54,
            [EnumString("Maxwell Guider")]
            Maxwell_Guider = 55,
            [EnumString("Star Trac")]
            Star_Trac = 56,
            [EnumString("Breakaway")]
            Breakaway = 57,
            [EnumString("Alatech Technology LTD")]
            Alatech_Technology_Ltd = 58,
            [EnumString("MIO Technology Europe")]
            Mio_Technology_Europe = 59,
            [EnumString("Rotor")]
            Rotor = 60,
            [EnumString("Geonaute")]
            Geonaute = 61,
            [EnumString("ID Bike")]
            Id_Bike = 62,
            [EnumString("Specialized")]
            Specialized = 63,
            [EnumString("WTek")]
            Wtek = 64,
            [EnumString("Physical Enterprises")]
            Physical_Enterprises = 65,
            [EnumString("CalreVex")]
            CalreVex = 66,
            [EnumString("BKool")]
            Bkool = 67,
            [EnumString("Cateye")]
            Cateye = 68,
            [EnumString("Stages Cycling")]
            Stages_Cycling = 69,
            [EnumString("Sigmasport")]
            Sigmasport = 70,
            [EnumString("Tom Tom")]
            Tomtom = 71,
            [EnumString("Peripedal")]
            Peripedal = 72,
            [EnumString("Watt Bike")]
            Wattbike = 73,
			// NOTE: 74 and 75 are not defined
            [EnumString("MOXY")]
            Moxy = 76,
            /// <summary>
            /// Casting 74 or 75 gives unnamed values, just as 41 does. Every member sets its number
            /// explicitly, so a gap never shifts the members that follow it.
            /// </summary>
            [EnumString("Ciclosport")]
            Ciclosport = 77,
            [EnumString("Powerbahn")]
            Powerbahn = 78,
            [EnumString("Acorn Projects APS")]
            Acorn_Projects_Aps = 79,
            [EnumString("Lifebeam")]
            Lifebeam = 80,
            [EnumString("Bontrager")]
            Bontrager = 81,
            [EnumString("Wellgo")]
            Wellgo = 82,
            [EnumString("Scosche")]
            Scosche = 83,
            [EnumString("Magura")]
            Magura = 84,
            [EnumString("Woodway")]
            Woodway = 85,
            [EnumString("Elite")]
            Elite = 86,
            [EnumString("Nielsen Kellerman")]
            Nielsen_Kellerman = 87,
            [EnumString("DK City")]
            Dk_City = 88,
            [EnumString("TACX")]
            Tacx = 89,
            [EnumString("Direction Technology")]
            Direction_Technology = 90,
            [EnumString("Magtonic")]
            Magtonic = 91,
            /// <summary>
            /// The same digit rule applies here: the text begins with "1", and the identifier has
            /// to start with a letter.
            /// </summary>
            [EnumString("1 Part Carbon")]
            OnePartcarbon = 92,
            [EnumString("Inside Ride Technologies")]
            Inside_Ride_Technologies = 93,
            [EnumString("Sound Of Motion")]
            Sound_Of_Motion = 94,
            [EnumString("Stryd")]
            Stryd = 95,
            /// <summary>
            /// Some identifiers are abbreviations of their display text rather than spelled-out
            /// forms. Searching the code for the display string will not find these members.
            /// </summary>
            [EnumString("Indoor Cycling Group")]
            Icg = 96,
            [EnumString("Mi Pulse")]
            Mipulse = 97,
            [EnumString("BSX Athletics")]
            Bsx_Athletics = 98,
            [EnumString("Look")]
            Look = 99,
            [EnumString("Campagnolo Srl")]
            Campagnolo_Srl = 100,
            [EnumString("Body Bike Smart")]
            Body_Bike_Smart = 101,
            [EnumString("Praxisworks")]
            Praxisworks = 102,
            [EnumString("Limits Technology")]
            Limits_Technology = 103,
            [EnumString("TopAction Technology")]
            Topaction_Technology = 104,
            [EnumString("Cosinuss")]
            Cosinuss = 105,
            [EnumString("Fitcare")]
            Fitcare = 106,
            [EnumString("Magene")]
            Magene = 107,
            [EnumString("Giant Manufacturing Co")]
            Giant_Manufacturing_Co = 108,
            [EnumString("Tigra Sport")]
            Tigrasport = 109,
            [EnumString("Salutron")]
            Salutron = 110,
            [EnumString("Technogym")]
            Technogym = 111,
            [EnumString("Bryton Sensors")]
            Bryton_Sensors = 112,
            [EnumString("Latitude Limited")]
            Latitude_Limited = 113,
            [EnumString("Soaring Technology")]
            Soaring_Technology = 114,
            [EnumString("iGPSPORT")]
            Igpsport = 115,
            [EnumString("ThinkRider")]
            ThinkRider = 116,
            [EnumString("Gopher Sport")]
            Gopher_Sport = 117,
            [EnumString("WaterRower")]
            WaterRower = 118,
            [EnumString("OrangeTheory")]
            OrangeTheory = 119,
            [EnumString("InPeak")]
            InPeak = 120,
            [EnumString("Kinetic")]
            Kinetic = 121,
            [EnumString("Johnson Health Tech")]
            JohnsonHealth = 122,
            [EnumString("Polar Electro")]
            Polar = 123,
            [EnumString("SeeSense")]
            SeeSense = 124,
            /// <summary>
            /// After 124 the numbers jump to 255, so no value from 125 to 254 has a member. 255 is
            /// the largest number one byte can hold. Every member after this one needs at least two
            /// bytes, so a value kept in a byte before the cast can never reach them.
            /// </summary>
            [EnumString("Development")]
            Development = 255,
            /// <summary>
            /// 256 has no member. From here on every number is above 255. This identifier runs the
            /// words of its text together instead of using underscores.
            /// </summary>
            [EnumString("Health and Life")]
            Healthandlife = 257,
            [EnumString("Lezyne")]
            Lezyne = 258,
            [EnumString("Scribe Labs")]
            Scribe_Labs = 259,
            [EnumString("Zwift")]
            Zwift = 260,
            [EnumString("Watteam")]
            Watteam = 261,
            [EnumString("Recon")]
            Recon = 262,
            [EnumString("Favero Electronics")]
            Favero_Electronics = 263,
            [EnumString("Dynovelo")]
            Dynovelo = 264,
            [EnumString("Strava")]
            Strava = 265,
            [EnumString("Precor")]
            Precor = 266,
            /// <summary>
            /// This display text shares its first word with the text of member 112, so a prefix
            /// search on display text can match both members.
            /// </summary>
            [EnumString("Bryton")]
            Bryton = 267,
            [EnumString("SRAM")]
            Sram = 268,
            /// <summary>
            /// This identifier and its display text share no words. The identifier alone does not
            /// tell what a property grid will show for this value.
            /// </summary>
            [EnumString("Mio Technology")]
            Navman = 269,
            [EnumString("COBI GmbH")]
            Cobi = 270,
            [EnumString("Spivi")]
            Spivi = 271,
            [EnumString("Mio Magellan")]
            Mio_Magellan = 272,
            [EnumString("Evesports")]
            Evesports = 273,
            [EnumString("Sensitivus Gauge")]
            Sensitivus_Gauge = 274,
            [EnumString("Podoon")]
            Podoon = 275,
            [EnumString("LifeTime Fitness")]
            LifeTimeFitness = 276,
            [EnumString("Falco eMotors Inc.")]
            FalcoEmotors = 277,
            [EnumString("Minoura")]
            Minoura = 278,
            [EnumString("Cycliq")]
            Cycliq = 279,
            [EnumString("Luxottica")]
            Luxottica = 280,
            [EnumString("Trainer Road")]
            TrainerRoad = 281,
            [EnumString("The Sufferfest")]
            TheSufferfest = 282,
            [EnumString("Full Speed Ahead")]
            FullSpeedAhead = 283,
            [EnumString("Virtual Training")]
            Virtual_Training = 284,
            [EnumString("Feedback Sports")]
            Feedback_Sports = 285,
            [EnumString("omata")]
            Omata = 286,
            [EnumString("VDO")]
            Vdo = 287,
            [EnumString("MagneticDays")]
            MagneticDays = 288,
            [EnumString("Hammerhead")]
            Hammerhead = 289,
            [EnumString("Kinetic by Kurt")]
            KineticByKurt = 290,
            [EnumString("ShapeLog")]
            ShapeLog = 291,
            [EnumString("DaBuZiDuo")]
            Dabuziduo = 292,
            [EnumString("JetBlack")]
            JetBlack = 293,
            [EnumString("COROS")]
            Coros = 294,
            /// <summary>
            /// The last member sits far above the rest, at 5759, so nothing from 295 to 5758 has a
            /// member. 5759 still fits in 16 bits. C# allows the trailing comma after it, so new
            /// members can be appended without editing this line.
            /// </summary>
            [EnumString("Actigraph Corp")]
            Actigraphcorp = 5759,
        }

    }
}
