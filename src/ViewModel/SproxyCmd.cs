namespace ZenteTia.ViewModel
{
    /// <summary>
    /// SproxyConnect.dll 콜백의 "cmd" 값. 0은 "cmd"가 없을 때이며 어느 값과도 맞지 않는다.
    /// </summary>
    public enum SproxyCmd
    {
        CLIENT_CMD_NONE = 0,
        CLIENT_CMD_LOGIN_OK = 1,
        CLIENT_CMD_LOGIN_FAIL = 2,
        CLIENT_CMD_SETSTATICIPLIST = 3,
        CLIENT_CMD_SETDYNAMICIPLIST = 4,
        CLIENT_CMD_DYNAMIC_EXPIRE = 5,
        CLIENT_CMD_DEXPIRE_UPDATE = 6,
        CLIENT_CMD_SERVER_KILL = 7,
        CLIENT_CMD_SERVER_KILL_MSG = 8,
        CLIENT_CMD_SET_MEMO_LIST = 9,
        CLIENT_CMD_DISCONNECTED = 10,
        CLIENT_CMD_TRY_CONNECT = 11,
        CLIENT_CMD_FAIL_CONNECT = 12
    }
}
