// Stand-in for Entity Framework 6 and Microsoft.AspNet.Identity.EntityFramework, which no registry
// here serves with a database it can reach. One in-memory database, shared by every context of the
// process, plays the SQL Server database: LINQ over it runs with that database's rules (see SqlRules).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Microsoft.AspNet.Identity.EntityFramework
{
    public class IdentityUser
    {
        public IdentityUser()
        {
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public bool EmailConfirmed { get; set; }
        public string PhoneNumber { get; set; }
        public bool PhoneNumberConfirmed { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public string PasswordHash { get; set; }
        public string SecurityStamp { get; set; }
        /// <summary>
        /// Roles is built from the shared membership list on each read, so adding to the returned
        /// list stores nothing, unlike Identity's EF user, whose Roles collection is tracked and
        /// saved with its context.
        /// </summary>
        public ICollection<IdentityUserRole> Roles
        {
            get { return Database.UserRoles.Where(ur => ur.UserId == Id).ToList(); }
        }
    }

    public class IdentityRole
    {
        public IdentityRole()
        {
            Id = Guid.NewGuid().ToString();
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public ICollection<IdentityUserRole> Users
        {
            get { return Database.UserRoles.Where(ur => ur.RoleId == Id).ToList(); }
        }
    }

    public class IdentityUserRole
    {
        public string UserId { get; set; }
        public string RoleId { get; set; }
    }

    public class IdentityDbContext
    {
        public Database Database { get { return new Database(); } }
        public IQueryable<IdentityRole> Roles { get { return Database.Query(Database.Roles); } }
    }

    public class IdentityDbContext<TUser> : IdentityDbContext where TUser : IdentityUser
    {
        public IQueryable<TUser> Users { get { return Database.Query(Database.Users.OfType<TUser>()); } }
    }

    public class Database
    {
        /// <summary>
        /// Every change lands in these static lists at once. There is no SaveChanges step as in
        /// Entity Framework, where a context's changes reach the database only when saved.
        /// </summary>
        internal static List<IdentityUser> Users = new List<IdentityUser>();
        internal static List<IdentityRole> Roles = new List<IdentityRole>();
        internal static List<IdentityUserRole> UserRoles = new List<IdentityUserRole>();

        public DbContextTransaction BeginTransaction()
        {
            return new DbContextTransaction();
        }

        internal static IQueryable<T> Query<T>(IEnumerable<T> rows)
        {
            return new SqlQuery<T>(rows.AsQueryable().Expression);
        }
    }

    // Keeps the rows as they were at BeginTransaction; disposing without Commit rolls back.
    public class DbContextTransaction : IDisposable
    {
        /// <summary>
        /// The copies hold the same row objects, so a rollback restores which rows exist but not
        /// field changes such as a role's new Name, unlike a SQL Server rollback, which undoes
        /// updates too.
        /// </summary>
        private List<IdentityUser> users = new List<IdentityUser>(Database.Users);
        private readonly List<IdentityRole> roles = new List<IdentityRole>(Database.Roles);
        private readonly List<IdentityUserRole> userRoles = new List<IdentityUserRole>(Database.UserRoles);

        public void Commit()
        {
            users = null;
        }

        public void Rollback()
        {
            if (users != null)
            {
                Database.Users = users;
                Database.Roles = roles;
                Database.UserRoles = userRoles;
                users = null;
            }
        }

        public void Dispose()
        {
            Rollback();
        }
    }

    internal class SqlQuery<T> : IOrderedQueryable<T>, IQueryProvider
    {
        public SqlQuery(Expression expression)
        {
            Expression = expression;
        }

        public Expression Expression { get; private set; }
        public Type ElementType { get { return typeof(T); } }
        public IQueryProvider Provider { get { return this; } }

        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)new EnumerableQuery<T>(new SqlRules().Visit(Expression))).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            return new SqlQuery<TElement>(expression);
        }

        public IQueryable CreateQuery(Expression expression)
        {
            throw new NotSupportedException();
        }

        public TResult Execute<TResult>(Expression expression)
        {
            return ((IQueryProvider)new EnumerableQuery<T>(Expression)).Execute<TResult>(new SqlRules().Visit(expression));
        }

        public object Execute(Expression expression)
        {
            throw new NotSupportedException();
        }
    }

    // SQL Server's rules: string Contains is a LIKE, so a NULL column matches nothing, and its
    // default collation compares and orders strings ignoring case.
    internal class SqlRules : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var method = node.Method;
            if (method == typeof(string).GetMethod("Contains", new[] { typeof(string) }))
            {
                return Expression.Call(typeof(SqlRules).GetMethod("Like"), Visit(node.Object), Visit(node.Arguments[0]));
            }
            if (method.DeclaringType == typeof(Queryable) && (method.Name.StartsWith("OrderBy") || method.Name.StartsWith("ThenBy"))
                && node.Arguments.Count == 2 && method.GetGenericArguments()[1] == typeof(string))
            {
                var withComparer = typeof(Queryable).GetMethods().Single(m => m.Name == method.Name && m.GetParameters().Length == 3)
                    .MakeGenericMethod(method.GetGenericArguments());
                return Expression.Call(withComparer, Visit(node.Arguments[0]), Visit(node.Arguments[1]),
                    Expression.Constant(StringComparer.OrdinalIgnoreCase, typeof(IComparer<string>)));
            }
            return base.VisitMethodCall(node);
        }

        protected override Expression VisitBinary(BinaryExpression node)
        {
            if ((node.NodeType == ExpressionType.Equal || node.NodeType == ExpressionType.NotEqual) && node.Left.Type == typeof(string))
            {
                Expression equal = Expression.Call(typeof(string).GetMethod("Equals", new[] { typeof(string), typeof(string), typeof(StringComparison) }),
                    Visit(node.Left), Visit(node.Right), Expression.Constant(StringComparison.OrdinalIgnoreCase));
                return node.NodeType == ExpressionType.Equal ? equal : Expression.Not(equal);
            }
            return base.VisitBinary(node);
        }

        public static bool Like(string column, string pattern)
        {
            return column != null && pattern != null && column.IndexOf(pattern, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
