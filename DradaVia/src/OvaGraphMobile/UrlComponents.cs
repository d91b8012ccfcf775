/*
 * Splits a URL string into protocol, host, query parameter groups and anchor, lets callers edit
 * the parameters, and rebuilds the string in ToString. The constructor fills the properties once.
 * AddChartPopIfNeeded and AdjustSourceTracking then change parameter values in place, and ToString
 * joins everything back through BuildParamString. Host keeps any path, because only "://", '?' and
 * '#' are used as cut points.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace DradaVia.OvaGraphMobile
{
  public class UrlComponents
  {
    public string Protocol { get; set; }
    public string Host { get; set; }
    /// <summary>
    /// One inner list per '?'-separated section of the URL; null when the URL had no '?'.
    /// </summary>
    public List<List<UrlParam>> ParamList { get; private set; }
    public string Anchor { get; set; }

    public UrlComponents(string uri)
    {
      WebUtility.UrlDecode(uri);

      string[] uriSegments = uri.Split('#');
      string[] paramSegments = uriSegments[0].Split('?');
      string[] hostSegments = paramSegments[0].Split(new string[] { "://" }, StringSplitOptions.RemoveEmptyEntries);

      switch (hostSegments.Length)
      {
        case 1:
          Protocol = string.Empty;
          Host = hostSegments[0];
          break;
        case 2:
          Protocol = hostSegments[0];
          Host = hostSegments[1];
          break;
        default:
          throw new Exception("URL Format Incorrect");
      }

      if (paramSegments.Length > 1)
      {
        ParamList = new List<List<UrlParam>>();
        for(int index = 1; index < paramSegments.Length; ++index)
        {
          ParamList.Add(ParseParamString(paramSegments[index]));
        }
      }
      else
      {
        ParamList = null;
      }

      // The anchor is set only when exactly one '#' appears; otherwise it stays null.
      if (uriSegments.Length == 2)
      {
        Anchor = uriSegments[1];
      }
    }

    private List<UrlParam> ParseParamString(string paramString)
    {
      List<UrlParam> paramSet = new List<UrlParam>();
      if (!string.IsNullOrEmpty(paramString))
      {
        foreach (var paramKvp in paramString.Split('&'))
        {
          string[] keyValue = paramKvp.Split('=');
          // A value is kept only when the pair splits into exactly two parts, so both "b" and
          // "a=1=2" get a null value.
          paramSet.Add(new UrlParam(keyValue[0], (keyValue.Length == 2) ? keyValue[1] : null));
        }
      }
      return paramSet;
    }

    /// <summary>
    /// Returns null for a null or empty list. A key whose value is null or empty is written without
    /// '=', so "a=" comes back as "a".
    /// </summary>
    private string BuildParamString(List<UrlParam> paramList)
    {
      if (paramList != null && paramList.Count > 0)
      {
        bool empty = true;
        var stringBuilder = new StringBuilder();
        foreach (var param in paramList)
        {
          if (!empty)
          {
            stringBuilder.Append("&");
          }
          empty = false;
          stringBuilder.Append(param.Key);
          if (!string.IsNullOrEmpty(param.Value))
          {
            stringBuilder.AppendFormat("={0}", param.Value);
          }
        }
        return stringBuilder.ToString();
      }

      return null;
    }

    public bool AddChartPopIfNeeded()
    {

      // The list and its first group are created before the host check, so even a false result
      // leaves at least one group, possibly empty. An empty group adds nothing in ToString.
      if (ParamList == null)
      {
        ParamList = new List<List<UrlParam>>();
      }

      if (ParamList.Count == 0)
      {
        ParamList.Add(new List<UrlParam>());
      }

      if (Host.ToLower().Contains("ajax"))
      {
        return false;
      }

      // Only the first parameter group is searched or extended; true means the URL text changed.
      var paramList = ParamList[0];
      for (int index = 0; index < paramList.Count; ++index)
      {
        var param = paramList[index];
        if (param.Key == "chart_pop")
        {
          if (param.Value == "1")
          {
            return false;
          }
          else
          {
            param.Value = "1";
            return true;
          }
        }
      }
      paramList.Add(new UrlParam("chart_pop", "1"));
      return true;
    }

    public bool AdjustSourceTracking()
    {
      bool retVal = false;
      if (ParamList != null && ParamList.Count > 0)
      {
        foreach (var paramList in ParamList)
        {
          if (paramList != null)
          {
            for (int index = 0; index < paramList.Count; ++index)
            {
              var param = paramList[index];
              // Matches the base source value case-insensitively in every group and rewrites it to
              // the platform's own value. On platforms other than iOS and Android nothing changes,
              // and the method returns false.
              if (param.Key == "utm_source" && param.Value?.ToLower() == Utility.UTM_SOURCE_BASE)
              {
                switch (Xamarin.Forms.Device.RuntimePlatform)
                {
                  case Xamarin.Forms.Device.iOS:
                    retVal = true;
                    param.Value = Utility.UTM_SOURCE_IOS;
                    break;
                  case Xamarin.Forms.Device.Android:
                    retVal = true;
                    param.Value = Utility.UTM_SOURCE_DROID;
                    break;

                  default:
                    break;
                }
              }
            }
          }
        }
      }
      return retVal;
    }

    public override string ToString()
    {
      var stringBuilder = new StringBuilder();

      if (!string.IsNullOrEmpty(Protocol))
      {
        stringBuilder.Append(Protocol);
        stringBuilder.Append("://");
      }

      stringBuilder.Append(Host);
      if (ParamList != null)
      {
        foreach (var paramList in ParamList)
        {
          if (paramList != null)
          {
            string paramString = BuildParamString(paramList);
            if (!string.IsNullOrEmpty(paramString))
            {
              stringBuilder.AppendFormat("?{0}", paramString);
            }
          }
        }
      }

      if (!string.IsNullOrEmpty(Anchor))
      {
        stringBuilder.AppendFormat("#{0}", Anchor);
      }

      return stringBuilder.ToString();
    }
  }
}
