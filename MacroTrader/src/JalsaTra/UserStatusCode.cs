/*
 * Names status codes for strategies and terminals, mostly as YES/NO pairs plus waiting, checking
 * and failure states. Members have no explicit values, so each takes its position from 0: UNKNOWN
 * is 22, and an unset value (0) reads as STRATEGY_STATUS_LOADED_YES, not UNKNOWN.
 */
namespace JalsaTra
{
    public enum UserStatusCode
    {
        STRATEGY_STATUS_LOADED_YES,          //状态是_否加载到MT4里面了
        STRATEGY_STATUS_LOADED_NO,          //状态是_否加载到MT4里面了
        STRATEGY_STATUS_WAITING,         //策略要加载终端正在操作中

        STRATEGY_BTN_RUN_YES,         //允许_运行控制策略
        STRATEGY_BTN_RUN_NO,         //禁止_运行控制策略
        STRATEGY_BTN_RUN_CHECKING,         //禁止_检查终端正在加载策略，检查到位，实际策略可能还没有加载进去呢

        /// <summary>
        /// Here NO comes first (6, then 7), the opposite order to the pairs above.
        /// </summary>
        TERMINAL_STATUS_INSTALLED_NO, //未安装
        TERMINAL_STATUS_INSTALLED_YES,//已安装
        TERMINAL_STATUS_INSTALL_DOING,//正在安装
        TERMINAL_STATUS_INSTALL_FAILED,//安装失败
        TERMINAL_STATUS_UPDATE_NEEDED,
        TERMINAL_STATUS_WAITING,//等待执行中。
        TERMINAL_RUN_YES,//允许运行
        TERMINAL_RUN_NO ,//禁止运行

        TERMINAL_INSTALLED_YES,//在检测时是_否安装执行文件生本地目录文件
        TERMINAL_INSTALLED_NO,//在检测时是_否安装执行文件生本地目录文件

        TERMINAL_MM_RUN_YES,//是_否跟随本地MT4
        TERMINAL_MM_RUN_NO,//是_否跟随本地MT4

        //***********以下是策略的
        STRATEGY_RUN_YES,
        STRATEGY_RUN_NO,

        STRATEGY_REVERSE_YES,
        STRATEGY_REVERSE_NO,

        //没有什么
        UNKNOWN
    }
}
