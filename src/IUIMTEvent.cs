namespace PriteTix
{
    /// <summary>
    /// 処理結果値
    /// </summary>
    public enum EUIMTResult
    {
        /// <summary>このエラー値はエラーでは無いことを表す</summary>
        EUIMTResultNoErr,

        /// <summary>既にソケットは開かれている</summary>
        EUIMTResultAlreadyOpened,

        /// <summary>ソケットは閉じられている</summary>
        EUIMTResultNotOpened,

        /// <summary>送受信メッセージ作成に失敗</summary>
        EUIMTResultRecvPacketError,

        /// <summary>存在しないHostIDの指定</summary>
        EUIMTResultInvalidHostID,

        /// <summary>動作モードが異なる</summary>
        EUIMTResultOpenModeErr,

        /// <summary>指定IPのオブジェクトは既に存在する</summary>
        EUIMTResultAlreadyHost,

        /// <summary>ソケット生成に失敗</summary>
        EUIMTResultOpenErr,

        /// <summary>データ送信に失敗</summary>
        EUIMTResultSendErr,

        /// <summary>DNS登録を推奨</summary>
        EUIMTResultDNSErr,

        /// <summary>ソケット操作に失敗</summary>
        EUIMTResultSocketErr,

        /// <summary>システムエラー</summary>
        EUIMTResultSysErr,
    }

    /// <summary>
    /// SECS通信用DLLからのイベント受信クラスが継承する必要のあるインターフェース。
    /// </summary>
    public interface IUIMTEvent
    {
        /// <summary>
        /// 接続イベント
        /// </summary>
        /// <param name="nHostID">ホストのID</param>
        /// <param name="nHostPort">ホストのポート</param>
        /// <param name="unHostIP">ホストのIP</param>
        void OnConnected(int nHostID, int nHostPort, uint unHostIP);

        /// <summary>
        /// 切断イベント
        /// </summary>
        /// <param name="nHostID">ホストのID</param>
        /// <param name="nHostPort">ホストのポート</param>
        /// <param name="unHostIP">ホストのIP</param>
        /// <param name="bSuccess">切断の回収結果（リモートホストとの切断は、回収行為が無い為、常にtrue）</param>
        void OnDisconnected(int nHostID, int nHostPort, uint unHostIP, bool bSuccess);

        /// <summary>
        /// 電文受信イベント
        /// </summary>
        /// <param name="nHostID">ホストのID</param>
        /// <param name="abtData">電文データ</param>
        void OnReceived(int nHostID, byte[] abtData);

        /// <summary>
        /// メッセージ送信完了イベント
        /// </summary>
        /// <param name="nHostID">受信側ホストのID</param>
        /// <param name="abtData">送信データ</param>
        /// <param name="unMsgID">送信した時に与えたメッセージID</param>
        /// <param name="bSuccess">送信の成功結果（UDP通信では、送信完了を保障しないため、常にtrue）</param>
        void OnSendCompleted(int nHostID, byte[] abtData, uint unMsgID, bool bSuccess);

        /// <summary>
        /// OnIdleイベント
        /// </summary>
        void OnIdle();
    }
}
