/*
 * Plain data holder for a stored user's identifier, username, email and avatar text.
 */
namespace DradaVia.OvaGraphMobile.Common.Firebase.FireStore.Model
{
    public class User
    {
        public string ID { get; set; }

        public string Username { get; set; }

        public string Email { get; set; }

        public string Avatar { get; set; }
    }
}
