/*
 * Plain data holders: one for an account's email, username and last-login number, and one for
 * login name, password and a cookie.
 */
namespace DradaVia.OvaGraphApi.Models {
    public class AccountDescription {
        public string Email { get; set; }
        public string Username { get; set; }
        public int LastLogin { get; set; }
    }

    public class OvaGraphLoginInfo {
        public string UserName { get; set; }
        public string Password { get; set; }
        public System.Net.Cookie Cookie { get; set; }
    }
}
