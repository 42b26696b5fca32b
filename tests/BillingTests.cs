/*
 * Tests fmAccount billing on a RefsDb database: daily charges, blocking and unblocking of objects
 * and users, dealer account lookup and first-of-month fees. The constructor runs before each test
 * and adds company 2 with object 2. It uses INSERT IGNORE so the repeated runs against the one
 * fixture database don't fail on duplicate keys. Accounts, payments and settings written by one
 * test stay visible to the rest.
 */
using System;
using System.Collections.Generic;
using Xunit;
using NORTALIN.Billing;

namespace NORTALIN.Tests
{
    public class RefsDbBilling : RefsDb { public RefsDbBilling() : base("nt_refs_billing") { } }

    public class BillingTests : IClassFixture<RefsDbBilling>
    {
        readonly FMWork worker;
        public BillingTests(RefsDbBilling db)
        {
            // Object 2 takes the protocol_id of the FORT-DB protocol from f_protocols and is tied
            // to company 2.
            db.Use(); worker = db.worker;
            worker.Execute("INSERT IGNORE INTO f_users_company (users_company_id,users_company_name,users_company_group,expiration_month) VALUES (2,'C2',1,0)");
            worker.Execute("INSERT IGNORE INTO f_objects (object_id,group_id,object_name,imei,protocol_id,last_change,company_id) SELECT 2,1,'Obj2','1002',protocol_id,'2020-01-01',2 FROM f_protocols WHERE protocol_name='FORT-DB'");
        }

        /// <summary>
        /// Builds an account with a monthly object price of 3100 and both block flags on, links it
        /// to one company and stores it. createAccount returns null on success.
        /// </summary>
        fmAccount NewAccount(string number, ulong company, fmAccountType type, double balance)
        {
            fmAccount acc = new fmAccount { account_number = number, balance = balance, fortMonthPrice = 3100, acc_type = type,
                blockObjectsOnBalanceDown = true, blockUsersOnBalanceDown = true };
            acc.compUids.Add(company);
            Assert.Null(acc.createAccount(worker));
            return acc;
        }

        /// <summary>
        /// Reads the f_o_i value at sid 0 for an object; the tests expect the block codes 666 and
        /// 667, and 0 once the block is lifted. An absent row gives "".
        /// </summary>
        string Foi(int oid = 1) { return worker.SelectField("f_o_i", "val", "oid=" + oid + " and sid=0", ""); }

        [Fact] // Задача 9: суточное списание за FORT-объект, блокировка объектов (FOI 666) и пользователей ниже block_limit, разблокировка пополнением
        public void ProcessBalance_BlocksBelowLimit_PaymentUnblocks()
        {
            // Trace: 150 minus one day's charge of 100 leaves 50, and user 1 is not banned yet.
            // The next day gives -50, which blocks object 1 with reason 2 and FOI 666, bans user 1
            // and leaves two charge payments. A 500 payment then clears both the block and the
            // ban.
            fmAccount acc = NewAccount("A1", 1, fmAccountType.simple, 150);
            DateTime day = new DateTime(2024, 5, 2);
            acc.processBalance(worker, day); // 3100 / 31 = 100 в сутки
            Assert.Equal(50, fmAccount.getAccount(worker, acc.uid).balance);
            Assert.Equal("0", worker.SelectField("f_users", "billing_ban", "users_id=1", ""));

            acc = fmAccount.getAccount(worker, acc.uid);
            acc.processBalance(worker, day.AddDays(1));
            Assert.Equal(-50, fmAccount.getAccount(worker, acc.uid).balance);
            Assert.Equal("2", worker.SelectField("f_objects", "block_reason", "object_id=1", ""));
            Assert.Equal("666", Foi());
            Assert.Equal("1", worker.SelectField("f_users", "billing_ban", "users_id=1", ""));
            Assert.Equal(2, fmAccount.getLastPayments(worker, acc.uid, 10).Count);

            acc = fmAccount.getAccount(worker, acc.uid);
            Assert.Null(acc.updateAccountBalance(worker, "payment", 500, 2, 0, "ru-ru", day.AddDays(2)));
            Assert.Equal("", worker.SelectField("f_objects", "block_reason", "object_id=1", ""));
            Assert.Equal("0", Foi());
            Assert.Equal("0", worker.SelectField("f_users", "billing_ban", "users_id=1", ""));
            Assert.Null(acc.deleteAccount(worker, 2));
        }

        [Fact] // Слипы задачи 9: лёгкая загрузка не считает дни (lightLoad доходит до загрузчика); счёт дилера — своей компании (c.aid=a.uid)
        public void LightLoad_And_AccountForDealer()
        {
            fmAccount d1 = NewAccount("D1", 1, fmAccountType.dealer, 1000);
            fmAccount d2 = NewAccount("D2", 2, fmAccountType.dealer, 1000);
            Assert.Equal(d2.uid, fmAccount.getAccountForDealer(worker, 2).uid);
            Assert.Equal(d1.uid, fmAccount.getAccountForDealer(worker, 1).uid);
            // With the light-load flag set to true, getAllAccounts leaves EstimatedDays at -1 for
            // every account.
            Assert.All(fmAccount.getAllAccounts(worker, true), a => Assert.Equal(-1, a.EstimatedDays));
        }

        [Fact] // Задача 9: блокировка пользователем (FOI 667) не снимается разблокировкой по балансу, только blockUnblockObjects
        public void UserBlock_NotLiftedByBalanceUnblock()
        {
            // Object 2 belongs to company 2. A manual block writes FOI 667, and a later
            // balance-reason unblock keeps block_reason 1, so only the manual unblock resets FOI
            // to 0. After the block and the manual unblock, two rows for the object are expected
            // in f_objects_blocks.
            List<ulong> objs = new List<ulong> { 2 };
            Assert.Null(NORTALIN.Web.WebStatic.blockUnblockObjects(worker, 2, objs, "manual", true));
            Assert.Equal("667", Foi(2));
            fmAccount.unblockObjects(worker, objs, fmBlockReason.balance, "top-up", 0);
            Assert.Equal("1", worker.SelectField("f_objects", "block_reason", "object_id=2", ""));
            Assert.Null(NORTALIN.Web.WebStatic.blockUnblockObjects(worker, 2, objs, "manual", false));
            Assert.Equal("0", Foi(2));
            Assert.Equal(2, worker.SelectCount("f_objects_blocks", "id", "oid=2"));
        }

        [Fact] // Задача 9: первое число месяца — плата за хранение данных (cleaner_month, expiration_month компании) и разовый платёж
        public void ProcessBalance_DataStorageAndSinglePayment()
        {
            worker.Execute("INSERT IGNORE INTO f_server_properties (`key`,value) VALUES ('cleaner_month','3')");
            worker.Execute("UPDATE f_users_company SET expiration_month=2 WHERE users_company_id=2");
            // fortMonthPrice is left unset, so the first-of-month run only charges data storage
            // and the single payment.
            fmAccount acc = new fmAccount { account_number = "M2", balance = 1000, dataMonthPrice = 31, monthSinglePayment = 10 };
            acc.compUids.Add(2);
            Assert.Null(acc.createAccount(worker));
            acc.processBalance(worker, new DateTime(2024, 5, 1)); // 1 объект x 2 мес. x 31 / 31 дн. = 2; разовый 10
            Assert.Equal(988, fmAccount.getAccount(worker, acc.uid).balance);
            // Three payment records are expected inside the one-day window that starts at the run
            // date.
            Assert.Equal(3, fmAccount.getPayments(worker, new List<ulong> { acc.uid }, new DateTime(2024, 5, 1), new DateTime(2024, 5, 2)).Count);
            // Resets expiration_month so later tests on the shared database see company 2 without
            // storage months.
            worker.Execute("UPDATE f_users_company SET expiration_month=0 WHERE users_company_id=2");
        }
    }
}
