/*
 * Maps a user model to the wrapper interface, renaming UserGuid to Id and passing the name and
 * email fields through unchanged, each read live.
 */
using System;
using Almetia.UserManagement.Common.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexUserWrapper : IZalsavexUserWrapper
    {
        private readonly User user;

        public Guid Id => user.UserGuid;
        /// <summary>
        /// Unlike most wrappers here, this one exposes the model publicly.
        /// </summary>
        public User User => user;
        public string DisplayName => user.DisplayName;
        public string Email => user.Email;
                                             
        public string FirstName => user.FirstName;
        public string MiddleName => user.MiddleName;  
        public string LastName => user.LastName;

        public ZalsavexUserWrapper(User user) {
            this.user = user;
        }
    }
}
