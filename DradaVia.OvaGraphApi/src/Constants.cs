/*
 * Holds the client's fixed settings and the server endpoints it calls. Init picks the host: the
 * given one, or the production host when none is given. It then builds the base URL. Every
 * endpoint property is concatenated from that base each time it is read, so Init must run before
 * any URL is used, and a later Init call changes every URL at once. The EnumKeySet tables pair the
 * raw values the REST API uses, numbers or strings, with the model enums.
 */
using DradaVia.OvaGraphApi.Models;
using System;
using System.Collections.Generic;

namespace DradaVia.OvaGraphApi
{
	public static class Constants
	{
		public const int DEF_MAX_RECORDS = 200;

		// OvaGraph Server url
		public const string OVAGRAPH_URL_DEV = "dev.cycle-charts.example";
		public const string OVAGRAPH_PROTOCOL_DEV = "https";

		public const string OVAGRAPH_URL_PROD = "www.cycle-charts.example";
		public const string OVAGRAPH_PROTOCOL_PROD = "https";

		// Description: 
		// Sets the maximum number of days that will be sent at once when calling OvaGraph DAYS REST function
		public const int DEFAULT_MAX_RECORDS = 10000; 
		
		public const string DEF_MOBILE_ADAPTER_DEVICE = "2";
		public const string DEF_IOS_DEVICE = "3";
		public const string DEF_IOS_DEVICE_API_KEY = "YOUR_IOS_DEVICE_API_KEY";
		public const string DEF_IOS_DEVICE_PUBLIC_KEY = "YOUR_IOS_DEVICE_PUBLIC_KEY";

		public const string DEF_ANDROID_DEVICE = "5";
		public const string DEF_ANDROID_DEVICE_API_KEY = "YOUR_ANDROID_DEVICE_API_KEY";
		public const string DEF_ANDROID_DEVICE_PUBLIC_KEY = "YOUR_ANDROID_DEVICE_PUBLIC_KEY";
		public const int OVAGRAPH_BOOTS_UNTIL_REVIEW_POPUP = 10;
		public const string OVAGRAPH_REVIEW_TEXT = "Your feedback is helpful! Would you like to rate OvaGraph?";
		public const string OVAGRAPH_BOOTCOUNT_KEY = "OvaGraphBootCount";
		public const string OVAGRAPH_FIRST_BOOTDATE_KEY = "OvaGraphFirstBootDate";
		public const string OVAGRAPH_BOOTDATE1_KEY = "OvaGraphBootDateOne";
		public const string OVAGRAPH_BOOTDATE2_KEY = "OvaGraphBootDateTwo";
		public const string OVAGRAPH_BOOTDATE3_KEY = "OvaGraphBootDateThree";
		public const string OVAGRAPH_UPDATE_TEXT = "An update for OvaGraph is available.  Would you like to update?";
		public const int MAX_OVAGRAPH_POST = 180;

		public static string ServerUrl { get; private set; }
		public static string ServerAbrev { get; private set; }
		/// <summary>
		/// Must be called before any URL property is read. Until then OVAGRAPH_BASE_URL is null,
		/// and C# string concatenation treats null as empty, so the properties would yield bare
		/// paths such as "/forum" rather than failing.
		/// </summary>
		public static void Init(string serverUrl)
		{
			// NOTE: There is no 'http' version of the OvaGraph site, don't handle that here
			OVAGRAPH_PROTOCOL = "https";

			// A null or empty argument selects the production host and leaves ServerUrl and
			// ServerAbrev null, so callers can tell the default from an explicitly chosen server.
			if(string.IsNullOrEmpty(serverUrl))
			{
				OVAGRAPH_HOST = OVAGRAPH_URL_PROD;
				ServerUrl = null;
				ServerAbrev = null;
			}
			else
			{
				OVAGRAPH_HOST = serverUrl;
				ServerUrl = OVAGRAPH_HOST;
				// Takes the text before the first dot, so a host beginning with "dev." gives
				// "dev". A host with no dot makes IndexOf return -1, and Substring(0, -1) throws
				// ArgumentOutOfRangeException.
				ServerAbrev = OVAGRAPH_HOST.Substring(0, OVAGRAPH_HOST.IndexOf('.')); // "dev"
			}

			// Only the protocol and host are joined here. Each path below adds its own leading
			// slash, so the host must be passed without a trailing slash or scheme.
			OVAGRAPH_BASE_URL = OVAGRAPH_PROTOCOL + "://" + OVAGRAPH_HOST;
		}

		// sets by Init()
		public static string OVAGRAPH_PROTOCOL { get; private set; } // "https"
		public static string OVAGRAPH_HOST { get; private set; }
		public static string OVAGRAPH_BASE_URL { get; private set; }

		/// <summary>
		/// The {0} and {1} placeholders are meant for string.Format. The popout variant differs
		/// from OVAGRAPH_CHART_TEMPLATE only by the chart_pop=1 query flag.
		/// </summary>
		public static string OVAGRAPH_CHART_TEMPLATE_POPOUT
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/cycles/{0}/{1}/mobile_chart?chart_pop=1";
			}
		}
		public static string OVAGRAPH_CHART_TEMPLATE
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/cycles/{0}/{1}/mobile_chart";
			}
		}
		public static string OVAGRAPH_CHART_THUMB_TEMPLATE
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/chart_thumbnails/{0}/{1}";
			}
		}

		public static string OVAGRAPH_CHART_SETTINGS_TEMPLATE
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/user/{0}/charts";
			}
		}
		public static string OVAGRAPH_ACCOUNT_SETTINGS_TEMPLATE
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/user/{0}/edit";
			}
		}
		public static string OVAGRAPH_FORUMS
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/forum";
			}
		}
		public static string OVAGRAPH_OFFERS
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/exclusive-offers?chart_pop=1";
			}
		}

		// REST API Constants
		public static string OVAGRAPH_API_URL
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/api/2.0/rest/";
			}
		}

		/// <summary>
		/// The status templates build on OVAGRAPH_API_URL, which is the 2.0 REST path ending in a
		/// slash. The action URLs further down use the 2.1 json path, appended directly to the base
		/// URL.
		/// </summary>
		public static string OVAGRAPH_QUERYEMAIL_TEMPLATE
		{
			get
			{
				return OVAGRAPH_API_URL + "status/email/{0}.json";
			}
		}

		public static string OVAGRAPH_QUERYUSERNAME_TEMPLATE
		{
			get
			{
				return OVAGRAPH_API_URL + "status/username/{0}.json";
			}
		}

		// ACTION REST API CALLS
		public static string OVAGRAPH_DAYS_ACTION_URL
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/api/2.1/json/days";
			}
		}

		// USED to pull posted and updated data (SYNC)
		public static string OVAGRAPH_QUERYDATE_TEMPLATE
		{
			get
			{
				// Formatting with a from date, a to date and 200 yields
				// "...days?date_from=<from>&date_to=<to>&max=200&order_by=desc". The caller
				// supplies dates already in the form the server accepts, since no escaping or
				// formatting is done here.
				return OVAGRAPH_DAYS_ACTION_URL + "?date_from={0}&date_to={1}&max={2}&order_by=desc";
			}
		}

		// USED to pull post data from the Database
		public static string OVAGRAPH_QUERYCYCLEID_TEMPLATE
		{
			get
			{
				// Same days endpoint, but filtered by the ic parameter instead of a date range.
				// Here {0} is that value and {1} is the record limit.
				return OVAGRAPH_DAYS_ACTION_URL + "?ic={0}&max={1}&order_by=desc";
			}
		}

		public static string OVAGRAPH_CYCLES_ACTION_URL
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/api/2.1/json/cycles";
			}
		}

		// USED to pull cycle data (NEW USERS)
		public static string OVAGRAPH_QUERYCYCLES_TEMPLATE
		{
			get
			{
				return OVAGRAPH_CYCLES_ACTION_URL + "?date_from={0}&date_to={1}&max={2}&order_by=desc";
			}
		}

		public static string OVAGRAPH_DEVICES_ACTION_URL
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/api/2.1/json/devices";
			}
		}
		public static string OVAGRAPH_USER_ACTION_URL
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/api/2.1/json/user";
			}
		}

		public static string OVAGRAPH_DEVICE_VERSIONS_URL
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/api/2.1/json/device_versions";
			}
		}

		public static string OVAGRAPH_THEME_INFO_URL
		{
			get
			{
				return OVAGRAPH_BASE_URL + "/api/2.1/json/theme_info";
			}
		}

		/// <summary>
		/// Maps a display name to a host that can be passed to Init. The const host fields can be
		/// used in this static initializer regardless of field order, because consts are
		/// compile-time values.
		/// </summary>
		public static readonly Dictionary<string, string> ServerUrls = new Dictionary<string, string>
		{
			{ "Production", OVAGRAPH_URL_PROD },
			{ "Development", OVAGRAPH_URL_DEV },
			{ "Digital Ocean", "cld.cycle-charts.example" },
			{ "Nexcess", "nex.cycle-charts.example" }
		};

		// REST API values
		// Dates from OvaGraph cannot go back beyond the following date
		public static readonly DateTime MIN_SEARCH_DATE = new DateTime(1970, 1, 1);

		/// <summary>
		/// Each set pairs a wire key with an enum member, and a null key stands for an absent
		/// value, mapped to Unspecified. Numeric keys are written as long literals, so they are
		/// stored as long rather than int.
		/// </summary>
		public static readonly EnumKeySet<FertilityCode> RestApiKeys_FertilityCode = new EnumKeySet<FertilityCode>
		{
			{ null, FertilityCode.Unspecified },
			{ 1L, FertilityCode.White },
			{ 2L, FertilityCode.LightBlue },
			{ 3L, FertilityCode.MediumBlue },
			{ 4L, FertilityCode.DarkBlue },
			{ 5L, FertilityCode.Yellow },
			{ 6L, FertilityCode.Pink },
			{ 7L, FertilityCode.Purple },
			{ 8L, FertilityCode.DarkBlueToo }
		};

		/// <summary>
		/// The four Trinary sets share one enum but differ in encoding: 1/0, 1/-1, "true"/"false"
		/// and "yes"/"no". The set must match the encoding the server uses for that particular
		/// field.
		/// </summary>
		public static readonly EnumKeySet<TrinaryType> RestApiKeys_TrinaryOneZero = new EnumKeySet<TrinaryType>
		{
			{ null, TrinaryType.Unspecified },
			{ 1L, TrinaryType.True },
			{ 0L, TrinaryType.False }
		};

		public static readonly EnumKeySet<TrinaryType> RestApiKeys_TrinaryOneNegativeOne = new EnumKeySet<TrinaryType>
		{
			{ null, TrinaryType.Unspecified },
			{ 1L, TrinaryType.True },
			{ -1L, TrinaryType.False }
		};

		public static readonly EnumKeySet<TrinaryType> RestApiKeys_TrinaryTrueFalse = new EnumKeySet<TrinaryType>
		{
			{ null, TrinaryType.Unspecified },
			{ "true", TrinaryType.True },
			{ "false", TrinaryType.False }
		};

		public static readonly EnumKeySet<TrinaryType> RestApiKeys_TrinaryYesNo = new EnumKeySet<TrinaryType>
		{
			{ null, TrinaryType.Unspecified },
			{ "yes", TrinaryType.True },
			{ "no", TrinaryType.False }
		};

		/// <summary>
		/// Strings like "dry" and "partial" recur in other sets. Each field keeps its own table, so
		/// the same string maps to a different enum depending on the table used.
		/// </summary>
		public static readonly EnumKeySet<CervicalFluidType> RestApiKeys_CervicalFluid = new EnumKeySet<CervicalFluidType>
		{
			{ null, CervicalFluidType.Unspecified },
			{ "dry", CervicalFluidType.Dry },
			{ "sticky", CervicalFluidType.Sticky },
			{ "creamy", CervicalFluidType.Creamy },
			{ "egg_white", CervicalFluidType.EggWhite }
		};

		/// <summary>
		/// Zero is a real reading here, mapped to Spotting, not Unspecified. Only a null key means
		/// no value.
		/// </summary>
		public static readonly EnumKeySet<Menstruation> RestApiKeys_Menstruation = new EnumKeySet<Menstruation>
		{
			{ null, Menstruation.Unspecified },
			{ 0L, Menstruation.Spotting },
			{ 1L, Menstruation.Light },
			{ 2L, Menstruation.Medium },
			{ 3L, Menstruation.Heavy }
		};

		public static readonly EnumKeySet<FerningTest> RestApiKeys_FerningTest = new EnumKeySet<FerningTest>
		{
			{ null, FerningTest.Unspecified },
			{ "no", FerningTest.No },
			{ "partial", FerningTest.Partial },
			{ "full", FerningTest.Full }
		};

		public static readonly EnumKeySet<CervicalSoftness> RestApiKeys_CervicalSoftness = new EnumKeySet<CervicalSoftness>
		{
			{ null, CervicalSoftness.Unspecified },
			{ "soft", CervicalSoftness.Soft },
			{ "med", CervicalSoftness.Medium },
			{ "firm", CervicalSoftness.Firm }
		};

		public static readonly EnumKeySet<CervicalOpening> RestApiKeys_CervicalOpening = new EnumKeySet<CervicalOpening>
		{
			{ null, CervicalOpening.Unspecified },
			{ "closed", CervicalOpening.Closed },
			{ "partial", CervicalOpening.Partial },
			{ "open", CervicalOpening.Open }
		};

		public static readonly EnumKeySet<VaginalSensation> RestApiKeys_VaginalSensation = new EnumKeySet<VaginalSensation>
		{
			{ null, VaginalSensation.Unspecified },
			{ "dry", VaginalSensation.Dry },
			{ "sticky", VaginalSensation.Sticky },
			{ "wet", VaginalSensation.Wet },
			{ "slippery", VaginalSensation.Slippery }
		};

		public static readonly EnumKeySet<CervicalPosition> RestApiKeys_CervicalPosition = new EnumKeySet<CervicalPosition>
		{
			{ null, CervicalPosition.Unspecified },
			{ "low", CervicalPosition.Low },
			{ "mid", CervicalPosition.Mid },
			{ "high", CervicalPosition.High }
		};

		/// <summary>
		/// Unlike the tables above, the Unspecified entry here and in DiagnosticTests is keyed by
		/// string.Empty rather than null. A null value therefore does not match this entry.
		/// </summary>
		public static readonly EnumKeySet<Medications> RestApiKeys_Medications = new EnumKeySet<Medications>
		{
			{ string.Empty, Medications.Unspecified },
			{ "clomid", Medications.Clomid },
			{ "femera_letrozole", Medications.FemeraLetrozole },
			{ "metformin", Medications.Metformin },
			{ "birth_control", Medications.BirthControl },
			{ "ivf_stimulation", Medications.IvfStimulation },
			{ "hcg", Medications.HCG },
			{ "fsh", Medications.FSH },
			{ "progesterone", Medications.Progesterone },
			{ "estrogen", Medications.Estrogen },
			{ "other", Medications.Other },
			{ "fertile_aid", Medications.FertilAid },
			{ "ovaboost", Medications.Ovaboost },
			{ "fertile_cm", Medications.FertileCM },
			{ "fertilitea", Medications.FertiliTea },
			{ "fertile_detox", Medications.FertileDetox },
			{ "prenatal", Medications.Prenatal },
			{ "other_supplements", Medications.OtherSupplements }
		};

		public static readonly EnumKeySet<DiagnosticTests> RestApiKeys_DiagnosticTests = new EnumKeySet<DiagnosticTests>
		{
			{ string.Empty, DiagnosticTests.Unspecified },
			{ "hsg", DiagnosticTests.HSG },
			{ "ultrasound", DiagnosticTests.Ultrasound },
			{ "blood_work", DiagnosticTests.BloodWork },
			{ "iui", DiagnosticTests.IUI },
			{ "egg_retrieval", DiagnosticTests.EggRetrieval },
			{ "embryo_transfer", DiagnosticTests.EmbryoTransfer },
			{ "laparoscopy", DiagnosticTests.Laparoscopy },
			{ "pap_test", DiagnosticTests.PapTest },
			{ "post_coital_test", DiagnosticTests.PostCoitalTest },
			{ "endometrial_biopsy", DiagnosticTests.EndometrialBiopsy },
			{ "other_tests", DiagnosticTests.Other }
		};
	}
}
