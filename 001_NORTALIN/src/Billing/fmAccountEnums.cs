namespace NORTALIN.Billing
{
    /// <summary>
    /// Период списания баланса.
    /// </summary>
    public enum fmAccountBalanceType
    {
        /// <summary>
        /// Starts at 1, as in the two enums below; default 0 matches no member.
        /// </summary>
        month = 1,
        day = 2
    }

    /// <summary>
    /// Тип аккаунта.
    /// </summary>
    public enum fmAccountType
    {
        simple = 1,
        dealer = 2
    }

    /// <summary>
    /// Причина блокировки.
    /// </summary>
    public enum fmBlockReason
    {
        user = 1,
        balance = 2
    }
}
