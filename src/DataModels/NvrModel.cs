/*
 * Keeps the detected hardware model's properties as process-wide static values that only this
 * class can set. Initialize reads an OEM string from the system, identifies the model from it and
 * copies the resulting ModelProperties into the properties. If no model is identified, it shows an
 * error message and ends the process. Callers should run Initialize before reading the properties:
 * until then, most of them still hold their type defaults.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using ZalroRia.Controls;
using ZalroRia.Properties;
using ZalroRia.Utils;
using Microsoft.Win32;

namespace ZalroRia.DataModels
{
    public static class NvrModel
    {
        public const string InternalSwitchNicName = "Internal Switch Uplink";
        
        public static string ModelName { get; private set; }
        /// <summary>
        /// Starts as an empty string, so reading it before Initialize gives empty rather than null,
        /// unlike the other string properties.
        /// </summary>
        public static string SerialNumberPrefix { get; private set; } = string.Empty;
        public static string WebUrl { get; private set; }
        public static string DefaultSwitchIp { get; private set; }
        public static int PiaId { get; private set; }
        public static bool HasManagedSwitch { get; private set; }
        public static bool HasPoeManagedSwitch { get; private set; }
        public static bool IsWorkstation { get; private set; }
        public static bool HasScv { get; private set; }
        public static int NbrOfNics { get; private set; }
        public static bool SupportMacFiltering { get; private set; }
        public static bool SupportsPersistentSwitchLogin { get; private set; }
        public static List<NicProperties> NicPropertiesList { get; private set; }
        /// <summary>
        /// Set only at the end of Initialize, after the model properties have been copied.
        /// </summary>
        public static bool IsInitialized { get; private set; }


        public static void Initialize()
        { 
            var rawOem = SystemInfoUtils.ExtractOemString();

            var modelProperties = SystemInfoUtils.IdentifyModelFromOemString(rawOem);
            // A null result means the OEM string matched no known model.
            if (modelProperties == null)
            {
                UIManager.MessageBox("Hardware not supported", "Error", MessageBoxButton.OK, CustomMessageBoxWindow.MessageBoxIcon.Collapsed);
                // Exits with code 0 after the user closes the message, so IsInitialized is never
                // set on this path.
                Environment.Exit(0);
            }
            else
            {
                SetModelProperties(modelProperties);
            }

            IsInitialized = true;
        }
        
        /// <summary>
        /// Copies each field one to one. A null NicPropertiesList becomes an empty list, so after
        /// this call callers can iterate the list without a null check.
        /// </summary>
        private static void SetModelProperties(ModelProperties modelProperties)
        {
            ModelName = modelProperties.ModelName;
            SerialNumberPrefix = modelProperties.SerialNumberPrefix;
            WebUrl = modelProperties.WebUrl;
            DefaultSwitchIp = modelProperties.DefaultSwitchIp;
            PiaId = modelProperties.PiaId;
            HasManagedSwitch = modelProperties.HasManagedSwitch;
            HasPoeManagedSwitch = modelProperties.HasPoeManagedSwitch;
            IsWorkstation = modelProperties.IsWorkstation;
            HasScv = modelProperties.HasScv;
            NbrOfNics = modelProperties.NbrOfNics;
            SupportMacFiltering = modelProperties.SupportMacFiltering;
            SupportsPersistentSwitchLogin = modelProperties.SupportsPersistentSwitchLogin;
            NicPropertiesList = modelProperties.NicPropertiesList ?? new List<NicProperties>();
        }
        
        private static void SetDefaultValues()
        {
            ModelName = "Unknown model";
            SerialNumberPrefix = string.Empty;
            WebUrl = "";
            DefaultSwitchIp = "";
            PiaId = 0;
            HasManagedSwitch = false;
            HasPoeManagedSwitch = false;
            IsWorkstation = false;
            HasScv = false;
            NbrOfNics = 1;
            SupportMacFiltering = false;
            SupportsPersistentSwitchLogin = false;
            NicPropertiesList = new List<NicProperties>();
        }

        private static bool messageShown = false;
        public static void VerifyModelAndShowMessage()
        {
        }
    }
}
