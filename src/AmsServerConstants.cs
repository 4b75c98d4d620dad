namespace AmsServer
{
    public static class AmsServerConstants
    {
        // Integer times are whole seconds: a second punch in must come two seconds after the last one,
        // a punch out half a second after (so in a later second).
        public const double TwoSecondTolerance = 2;
        public const double HalfSecondTolerance = 0.5;

        // Rows sent to the caller in one message.
        public const int SizeOfStaffAtOnce = 100;
        public const int SizeOfSaveAtOnce = 50;
    }

    /// <summary>The commands of WebAmsServerHub.ExecCmd; some are also sent back as messages.</summary>
    public static class WebAmsServerCommand
    {
        public const string Cmd_Monitor = "Monitor";
        public const string Cmd_WriteAttLog = "WriteAttLog";
        public const string Cmd_ReadTemplate = "ReadTemplate";
        public const string Cmd_ReadStaff = "ReadStaff";
        public const string Cmd_ReadCard = "ReadCard";
        public const string Cmd_FindCard = "FindCard";
        public const string Cmd_DeleteCard = "DeleteCard";
        public const string Cmd_CheckCode = "CheckCode";
        public const string Cmd_FindCode = "FindCode";
        public const string Cmd_DeleteStaff = "DeleteStaff";
        public const string Cmd_CheckStaff = "CheckStaff";
        public const string Cmd_WriteStaffPhoto = "WriteStaffPhoto";
        public const string Cmd_ClearAttLog = "ClearAttLog";
        public const string Cmd_Time = "Time";
        public const string Cmd_WriteNotice = "WriteNotice";
    }
}
