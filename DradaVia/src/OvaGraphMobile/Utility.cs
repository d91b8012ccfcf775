/*
 * Shared helpers: version comparison, recognising links to the app's own site, building tracked
 * product links, rotating footer ads, checking for recent oral or vaginal readings, guessing a
 * decimal separator and hex-dumping bytes. The ad rotation keeps state in m_currentAdIdx and the
 * shared Random. UrlComponents.AdjustSourceTracking also uses the tracking constants.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using DradaVia.OvaGraph;
using DradaVia.OvaGraphApi;

namespace DradaVia.OvaGraphMobile
{
  public static class Utility
  {

    /// <summary>
    /// One generator shared across the class and used by the ad rotation.
    /// </summary>
    static public Random Random = new Random();

    public const string UTM_SOURCE_BASE = "ovagraph";
    public const string UTM_SOURCE_IOS = "ovagraph_ios";
    public const string UTM_SOURCE_DROID = "ovagraph_droid";
    public const string UTM_SOURCE_WIN = "ovagraph_win";
    /// <summary>
    /// A footer ad: an image file name, a SelridexProduct value and a preferred background colour.
    /// </summary>
    public class AdDescription
    {
      public string Source { get; set; }
      public string SelridexProduct { get; set; }
      public Color PrefBackground { get; set; }
    }

    /// <summary>
    /// Commas are turned into dots before parsing. So "1,2,3" against "1.10" compares 1.2.3 with
    /// 1.10 and gives a negative result, because minor 2 is below 10.
    /// </summary>
    public static int CompareVersions(string strA, string strB)
    {
      var versionA = new Version(strA.Replace(",", "."));
      var versionB = new Version(strB.Replace(",", "."));
      return versionA.CompareTo(versionB);
    }

    /// <summary>
    /// The UrlComponents overload checks the host prefix against the host constant, while the
    /// string overload checks the whole link against the base URL constant. Both ignore case.
    /// </summary>
    public static bool IsInternalLink(UrlComponents urlComponents)
    {
      return urlComponents != null &&
             !string.IsNullOrEmpty(urlComponents.Host) &&
             urlComponents.Host.StartsWith(DradaVia.OvaGraphApi.Constants.OVAGRAPH_HOST, StringComparison.CurrentCultureIgnoreCase);
    }

    public static bool IsInternalLink(string link)
    {
      return !string.IsNullOrEmpty(link) &&
             link.StartsWith(DradaVia.OvaGraphApi.Constants.OVAGRAPH_BASE_URL, StringComparison.CurrentCultureIgnoreCase);
    }

    public static string GenerateSelridexSiteLinkForProduct(string product, string medium, string source = null, string campaign = null)
    {
      // Missing arguments get defaults: the source comes from the running platform, the medium is
      // "app", and the campaign equals the product. On other platforms the source stays empty in
      // the result.
      if (string.IsNullOrEmpty(source))
      {
        switch (Device.RuntimePlatform)
        {
          case Device.iOS:
            source = UTM_SOURCE_IOS;
            break;
          case Device.Android:
            source = UTM_SOURCE_DROID;
            break;
        }
      }
      if (string.IsNullOrEmpty(medium))
      {
        medium = "app";
      }
      if (string.IsNullOrEmpty(campaign))
      {
        campaign = product;
      }

      return string.Format("https://www.dradavia.com/{0}?utm_source={1}&utm_medium={2}&utm_campaign={3}", product, source, medium, campaign);                
    }

    /// <summary>
    /// -1 means no ad has been picked yet, so the first call accepts any index.
    /// </summary>
    private static int m_currentAdIdx = -1;

    private static readonly List<AdDescription> m_adDescriptions = new List<AdDescription>()
    {
      new AdDescription()
      {
        Source = "page_footer_fam.jpg",
        SelridexProduct = "fertilaid-for-men",
        PrefBackground = Color.FromHex("AFC6C3"),
      },
      new AdDescription()
      {
        Source = "page_footer_faw.jpg",
        SelridexProduct = "fertilaid-for-women",
        PrefBackground = Color.FromHex("AFC6C3"),
      },
      new AdDescription()
      {
        Source = "page_footer_ovaboost.jpg",
        SelridexProduct = "ovaboost",
        PrefBackground = Color.FromHex("AFC6C3"),
      },
      new AdDescription()
      {
        Source = "page_footer_ovacue.jpg",
        SelridexProduct = "ovacue-mobile",
        PrefBackground = Color.FromHex("A09FC5"),
      },
      new AdDescription()
      {
        Source = "page_footer_tempcue.jpg",
        SelridexProduct = "tempcue-kit",
        PrefBackground = Color.FromHex("AFC6C3"),
      },
      new AdDescription()
      {
        Source = "page_footer_tests.jpg",
        SelridexProduct = "pregnancy-ovulation-tests",
        PrefBackground = Color.FromHex("AFC6C3"),
      },

    };

    public static AdDescription GetNextAdDescription()
    {
      int newIdx = m_currentAdIdx;
      // Redraws until the index differs from the last one, so the same ad never shows twice in a
      // row.
      while(newIdx == m_currentAdIdx)
      {
        newIdx = Random.Next(m_adDescriptions.Count);
      }
      m_currentAdIdx = newIdx;

      return m_adDescriptions[m_currentAdIdx];
    }

    public static bool IsOvaCueRestricted()
    {
      // We need to restrict Ovacue if the provided user account has any oral /
      // vaginal readings.

      var now = DateTime.Now;
      // The window runs from 60 days before to one day after the current local time.
      var start = now.AddDays(-60.0d);
      var end = now.AddDays(1.0d);
      long nreadings = 0;

      nreadings += ReadingsCacheJSON.CountReadingsWithDataForDaySpan(ReadingsCacheJSON.Keys.OralReadingTime, start, end);
      nreadings += ReadingsCacheJSON.CountReadingsWithDataForDaySpan(ReadingsCacheJSON.Keys.VaginalReadingTime, start, end);

      return (nreadings > 0);
    }

    public static char DetectDecimalSeparator(string formatedValue)
    {
      if (string.IsNullOrEmpty(formatedValue))
      {
        throw new System.FormatException("Null or Empty value not allowed");
      }
      // Takes the last '.' or ',' in the text, so "1,234.56" gives '.' and "1.234,56" gives ','.
      // Text without either throws FormatException.
      var splidx = formatedValue.LastIndexOfAny(new char[] { '.', ',' });
      if (splidx < 0 || splidx > formatedValue.Length)
      {
        throw new System.FormatException("No Separator Found");
      }
      return formatedValue[splidx];
    }

    public static string ByteArrayToHexString(byte[] byteValues)
    {
      var retVal = new StringBuilder();
      if (byteValues != null)
      {
        foreach (var b in byteValues)
        {
          // Each byte becomes two uppercase hex digits plus a space, so {0x0A, 0xFF} gives "0A FF
          // " with a trailing space. Null gives an empty string.
          retVal.AppendFormat("{0:X2} ", b);
        }
      }
      return retVal.ToString();
    }
  }
}
