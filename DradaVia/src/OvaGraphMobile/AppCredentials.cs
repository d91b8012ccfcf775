/*
 * Keeps sign-in accounts as a JSON list of user/password pairs in the platform's secure storage
 * under the single key "accounts". GetAccounts reads and deserializes that list, LookupCredentials
 * searches it, and StoreCredentials rewrites it. If either public operation throws, it logs the
 * message chain, wipes all secure storage through ForgetCredentials, and then reports the
 * exception, so the next read starts from an empty store.
 */
using System;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using Xamarin.Essentials;
using Plugin.Settings.Abstractions;
using Newtonsoft.Json;
using DradaVia.Utils;


namespace DradaVia.OvaGraphMobile
{
  /// <summary>
  /// One stored entry; Newtonsoft.Json serializes it with User and Pass as the JSON keys.
  /// </summary>
  public class Account
  {
    public string User { get; set; }
    public string Pass { get; set; }
  }

  public static class AppCredentials
  {
    public async static Task<string> LookupCredentials(string username)
    {
      string retval = null;
      try
      {
        var accounts = await GetAccounts();
        if (accounts != null)
        {
          foreach (var account in accounts)
          {
            // The comparison is exact and case-sensitive. The first match wins, and the method
            // returns null when nothing matches or nothing is stored.
            if (account.User == username)
            {
              retval = account.Pass;
              break;
            }
          }
        }
      }
      catch (Exception e)
      {
        StringBuilder builder = new StringBuilder();
        var nextExcep = e;
        // Walks the inner-exception chain, so the logged text has one line per nested message,
        // outermost first.
        while (nextExcep != null)
        {
          builder.AppendLine(nextExcep.Message);
          nextExcep = nextExcep.InnerException;
        }
        AppDebug.Event("exception", builder.ToString(), "LookupCredentials", long.MinValue);
        ForgetCredentials();
        AppDebug.Exception(e);
      }
      return retval;
    }

    public async static Task StoreCredentials(string username, string password)
    {
      try
      {
        var existingAccounts = await GetAccounts();
        List<Account> newAccounts = new List<Account>();
        if (existingAccounts != null)
        {
          foreach (var existingAccount in existingAccounts)
          {
            // Dropping any entry for the same user before appending keeps one entry per user, with
            // the updated one moved to the end.
            if (existingAccount.User != username)
            {
              newAccounts.Add(existingAccount);
            }
          }
        }

        newAccounts.Add(new Account() { User = username, Pass = password });
        SecureStorage.Remove("accounts");
        await SecureStorage.SetAsync("accounts", Newtonsoft.Json.JsonConvert.SerializeObject(newAccounts));
      }
      catch (Exception e)
      {
        StringBuilder builder = new StringBuilder();
        var nextExcep = e;
        while (nextExcep != null)
        {
          builder.AppendLine(nextExcep.Message);
          nextExcep = nextExcep.InnerException;
        }
        AppDebug.Event("exception", builder.ToString(), "StoreCredentials", long.MinValue);
        ForgetCredentials();
        AppDebug.Exception(e);
      }
    }

    public static void ForgetCredentials()
    {
      // Clears every secure-storage entry of the app, not only the accounts key.
      Xamarin.Essentials.SecureStorage.RemoveAll();
    }

    private async static Task<List<Account>> GetAccounts()
    {
      List<Account> accounts = null;
      var storageStr = await Xamarin.Essentials.SecureStorage.GetAsync("accounts");
      if (!String.IsNullOrEmpty(storageStr))
      {
        accounts = JsonConvert.DeserializeObject<List<Account>>(storageStr);
      }
      return accounts;
    }
  }
}
