namespace ZentaVia.Core.Models.AI;

/// <summary>One transaction sent to the AI reconciliation: its id, date, payee and amount (money out is negative).</summary>
public record AiReconciliationItem(string Id, DateTime Date, string Payee, decimal Amount);

/// <summary>What is asked: which of these transactions explain the gap between the bank balance and the confirmed balance.</summary>
public record AiReconciliationRequest(decimal BankBalance, decimal ConfirmedBalance, List<AiReconciliationItem> Transactions);

/// <summary>The answer: the lines to show, and the transactions that together explain the difference (empty when none do).</summary>
public record AiReconciliationAnswer(List<string> Lines, List<string> MatchedIds);
