/*
 * Defines an attribute that only stores the Type passed to its constructor.
 */
using System;

using UnityEngine;

namespace daldarel
{
    public class MonoPInvokeCallbackAttribute2017 : System.Attribute
    {
        private Type type;
        public MonoPInvokeCallbackAttribute2017(Type t) { type = t; }
    }

   
}
