namespace CommonLib.HelperCode
{
    public static class SolroraSoftwareNamesHelpers
    {
        /// <summary> Whether the product is one of the Vellezo programs. </summary>
        public static bool IsVellezoVariant(SolroraSoftwareNames product)
        {
            switch (product)
            {
                case SolroraSoftwareNames.Vellezo:
                case SolroraSoftwareNames.SOLRORAVellezo2:
                case SolroraSoftwareNames.SOLRORAVellezoDesktop:
                case SolroraSoftwareNames.SOLRORAVellezoPlus:
                case SolroraSoftwareNames.ControlVellezoHD:
                    return true;
                default:
                    return false;
            }
        }
    }
}
