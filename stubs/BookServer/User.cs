// Stand-in for the book server: a user account as stored in data/users.json.
namespace BookServer
{
    internal class User
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string UserId { get; set; }
        public int[] Items { get; set; }
    }
}
