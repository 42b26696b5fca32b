/*
 * Tests object commands and the send-task queue on a RefsDb database. A command is created with
 * fmCommandMsg.Create, then listed and marked delivered through WebStatic. Send tasks are saved,
 * fetched as new and committed. commitWorkTask writes a history row, charges the company account
 * for each SMS part of a successful send, and records the reply as a command answer. All tests
 * share one database, so counts that earlier tests can change are taken relative to their starting
 * value.
 */
using System;
using System.Collections.Generic;
using Xunit;
using NORTALIN.Billing;
using NORTALIN.Event;
using NORTALIN.SendTask;
using NORTALIN.Web;

namespace NORTALIN.Tests
{
    public class RefsDbCommands : RefsDb { public RefsDbCommands() : base("nt_refs_commands") { } }

    public class CommandsTests : IClassFixture<RefsDbCommands>
    {
        readonly FMWork worker;
        public CommandsTests(RefsDbCommands db) { db.Use(); worker = db.worker; }

        [Fact] // Задача 8: команда объекту — отказ оператору, создание, списки WebStatic (все / без ответа), отметка о доставке
        public void CommandMsg_CreateListsUpdate()
        {
            // The window starts a minute back so that the command created below falls inside it.
            DateTime since = DateTime.UtcNow.AddMinutes(-1);
            fmCommandMsg cmd = new fmCommandMsg(1, 2, fmCmdType.Command, "*getpos", fmCmdChannel.SMS);
            // Creating the same command with 1 is refused with the translated PermissionsNotEnough
            // text. With 2 it is accepted, and the reply begins "Ok - id:".
            Assert.Equal(WebStatic.lang.translate("PermissionsNotEnough", "ru-ru"), cmd.Create(worker, 1, "ru-ru"));
            Assert.StartsWith("Ok - id:", cmd.Create(worker, 2, "ru-ru"));
            // The list is searched by Uid, because earlier rows in the shared database may fall in
            // the same window.
            fmCommandMsg listed = WebStatic.getCommandMsgList(worker, new List<ulong> { 1 }, since, DateTime.UtcNow.AddMinutes(1)).Find(c => c.Uid == cmd.Uid);
            Assert.Equal("Obj1", listed.Object_name);
            Assert.Equal("adm", listed.User_name);
            Assert.Single(WebStatic.getCommandMsgUnsent(worker, 0, since, fmCmdChannel.SMS));
            // updateCommandMsg stamps a delivery time and returns null on success, which takes the
            // command off the unsent SMS list.
            Assert.Null(WebStatic.updateCommandMsg(worker, cmd.Uid, DateTime.UtcNow));
            Assert.Empty(WebStatic.getCommandMsgUnsent(worker, 0, since, fmCmdChannel.SMS));
        }

        [Fact] // Задача 8: очередь отправки — SMS по команде: в историю, стоимость частей списана со счёта, ответ на команду записан
        public void SendTask_CommitSms_ChargesAndAnswers()
        {
            // Cost trace: the balance is 10 and sms_cost is 2, and the commit below reports 2
            // parts, so 10 − 2 × 2 = 6.
            fmAccount acc = new fmAccount { account_number = "S1", balance = 10, sms_cost = 2 };
            acc.compUids.Add(1);
            Assert.Null(acc.createAccount(worker));
            fmSendTask task = new fmSendTask { task_type = fmEventTypeAction.SMS, company_id = 1, object_id = 1, source = "Command",
                time = DateTime.UtcNow, address = "+79000000000", message = "*getpos" };
            Assert.Null(task.save(worker));
            Assert.Contains(fmSendTask.getAllNewTasks(worker), t => t.uid == task.uid && t.address == "+79000000000");

            // The false argument marks the send as successful, and "smpp-1" becomes the smpp_id of
            // the history row.
            Assert.Null(fmSendTask.commitWorkTask(worker, task.uid, "pos: 55.0,37.0", false, "smpp-1", 2));
            Assert.Empty(fmSendTask.getAllNewTasks(worker));
            Assert.Equal(1, worker.SelectCount("f_send_task_history", "uid", "smpp_id=smpp-1"));
            Assert.Equal(6, fmAccount.getAccount(worker, acc.uid).balance);
            Assert.Single(WebStatic.getCommandMsgListUnique(worker, 1, fmCmdType.Answer, 5), "pos: 55.0,37.0");
        }

        [Fact] // Задача 8: e-mail и неудачная SMS уходят в историю без списания со счёта; на команду отвечает только SMS (текстом ошибки)
        public void SendTask_ErrorOrEmail_NotCharged()
        {
            fmAccount acc = new fmAccount { account_number = "S2", balance = 10, sms_cost = 2 };
            acc.compUids.Add(1);
            Assert.Null(acc.createAccount(worker));
            // Answers are counted before the loop because earlier tests in the shared database may
            // already have written some.
            int answers = worker.SelectCount("f_command_msg", "uid", "type=" + (int)fmCmdType.Answer);
            foreach (var type in new[] { fmEventTypeAction.SMS, fmEventTypeAction.Email })
            {
                fmSendTask task = new fmSendTask { task_type = type, company_id = 1, object_id = 1, source = "Command", time = DateTime.UtcNow, address = "x" };
                task.save(worker);
                // The error flag is set only for the SMS. Neither commit changes the balance of
                // 10, and only the SMS adds an answer.
                Assert.Null(fmSendTask.commitWorkTask(worker, task.uid, "fail", type == fmEventTypeAction.SMS, ""));
            }
            Assert.Equal(10, fmAccount.getAccount(worker, acc.uid).balance);
            Assert.Equal(answers + 1, worker.SelectCount("f_command_msg", "uid", "type=" + (int)fmCmdType.Answer));
        }
    }
}
