/*
 * Holds one user status: a status code with display color, icon, text and tooltip strings, set
 * after the parameterless constructor.
 */
using Newtonsoft.Json;
using System;
using System.Windows;

namespace JalsaTra
{
    public class UserStatusDefinition
    {
        public UserStatusCode code { get; set; }
        public String color { get; set; }
        public String icon { get; set; }
        public String text { get; set; }
        public String tooltip { get; set; }

        public UserStatusDefinition() { }
    }
}
