/*
 * Presents a user's id, display name, email and name parts as read-only properties. Each property
 * reads from the wrapper on every access, so the values follow the wrapped object.
 */
using System;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexUser
    {
        /// <summary>
        /// Stored as given: a null wrapper is accepted here, and every property read or ToString
        /// call then throws.
        /// </summary>
        private readonly IZalsavexUserWrapper zalsavexUser;
        internal IZalsavexUserWrapper ZalsavexUserImpl
        {
            get
            {
                return zalsavexUser;
            }
        }

        public Guid Id { get => zalsavexUser.Id; }
        public string DisplayName { get => zalsavexUser.DisplayName; }
        public string Email { get => zalsavexUser.Email; }
                                             
        public string FirstName { get => zalsavexUser.FirstName; }
                                             
        public string MiddleName { get => zalsavexUser.MiddleName; }
                                             
        public string LastName { get => zalsavexUser.LastName; }

        public ZalsavexUser(IZalsavexUserWrapper zalsavexUser) {
            this.zalsavexUser = zalsavexUser;
        }

        /// <summary>
        /// Shows only the email in quotes, so an email of x gives User: "x", whatever the other
        /// name fields hold.
        /// </summary>
        public override string ToString()
        {
            return $"User: \"{Email}\"";
        }
    }
}
