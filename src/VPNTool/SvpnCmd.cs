namespace ZenteTia.VPNTool
{
    /// <summary>
    /// SvpnConnect.dll 콜백의 "cmd" 값. 0은 "cmd"가 없을 때이며 어느 값과도 맞지 않는다.
    /// </summary>
    public enum SvpnCmd
    {
        CLIENT_CMD_NONE = 0,
        CLIENT_CMD_SET_IP_LIST = 1,
        CLIENT_CMD_USE_IP_RESULT = 2,
        CLIENT_CMD_SET_MEMO_LIST = 3,
        CLIENT_CMD_SERVER_KILL = 4,
        CLIENT_CMD_DISCONNECTED = 5
    }
}
