/*
 * Adds query-building operators to ObjectContext and LinqQuery<T> so that LINQ query syntax
 * compiles against LinqQuery<T>. GetPersistents starts a query and, on first use, registers an
 * anonymous-type mapping provider. Every operator after that clones its source. It then stores a
 * call node in the clone's Expressions: the node names the operator itself, with the sources as
 * constants and the lambdas quoted. RemoveAll, First and FirstOrDefault are the members here that
 * pass a query on to be executed.
 */
using System;
using System.Reflection;
using System.Linq.Expressions;
using Expression = System.Linq.Expressions.Expression;
using Solvotor.Opf3.Query;
using Solvotor.Opf3.Linq;
using Solvotor.Opf3.Mapping;

namespace Solvotor.Opf3
{
	public static class LinqExtensions
	{
		/// <summary>
		/// Set once, under LOCK, after the provider has been added, and never reset, so the
		/// registration happens once for the life of the process.
		/// </summary>
		private static bool _providerSet = false;
		private static readonly object LOCK = new object();

		public static LinqQuery<T> GetPersistents<T>(this ObjectContext context)
		{
			if (context == null) throw new ArgumentNullException("context");

			// The unlocked check spares every later call the cost of the lock; the second check
			// inside the lock stops two threads that both saw false from adding the provider
			// twice.
			if (!_providerSet)
			{
				lock (LOCK)
				{
					if (!_providerSet)
					{
						// TypeMapping.Providers is reached statically, so the provider affects
						// mapping for every context, not just this one.
						TypeMapping.Providers.Add(
							new AnonymousTypeMappingProvider());
						_providerSet = true;
					}
				}
			}

			return new LinqQuery<T>(context);
		}

		/// <summary>
		/// Builds a delete command from the query against context.Storage and executes it
		/// immediately; query itself is not null-checked here.
		/// </summary>
		public static void RemoveAll<T>(this ObjectContext context, LinqQuery<T> query)
		{
			if (context == null) throw new ArgumentNullException("context");

			CompiledQuery compiledQuery = LinqQueryCommandBuilder.ToCompiledDeleteQuery(context.Storage, query);
			context.Storage.ExecuteCommand(compiledQuery);
		}

		/// <summary>
		/// Records the predicate rather than evaluating it. GetCurrentMethod yields this method's
		/// open generic definition, and MakeGenericMethod closes it over TSource so that the stored
		/// call node is well typed. Quoting keeps the lambda as an expression tree. Each call
		/// appends, so Where(a).Where(b) leaves two entries in the clone's Where list.
		/// </summary>
		public static LinqQuery<TSource> Where<TSource>(this LinqQuery<TSource> source, Expression<Func<TSource, bool>> predicate)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (predicate == null) throw new ArgumentNullException("predicate");

			LinqQuery<TSource> query = source.Clone<TSource>();
			query.Expressions.Where.Add(
				Expression.Call(
					((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TSource)),
					Expression.Constant(source),
					Expression.Quote(predicate)
				)
			);

			return query;
		}

		/// <summary>
		/// OrderBy, ThenBy and their descending forms all append to the same OrderBy list, so sort
		/// priority follows call order. For example, OrderBy(x =&gt; x.A).ThenByDescending(x =&gt;
		/// x.B) yields two entries: A ascending, then B descending.
		/// </summary>
		public static LinqQuery<TSource> OrderBy<TSource, TKey>(this LinqQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (keySelector == null) throw new ArgumentNullException("keySelector");

			LinqQuery<TSource> result = source.Clone<TSource>();
			result.Expressions.OrderBy.Add(
				new OrderByExpression(
					Expression.Call(
						((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TSource), typeof(TKey)),
						Expression.Constant(source),
						Expression.Quote(keySelector)
					),
					SortDirections.Ascending
				)
			);

			return result;
		}

		public static LinqQuery<TSource> OrderByDescending<TSource, TKey>(
			this LinqQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (keySelector == null) throw new ArgumentNullException("keySelector");

			LinqQuery<TSource> result = source.Clone<TSource>();
			result.Expressions.OrderBy.Add(
				new OrderByExpression(
					Expression.Call(
						((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TSource), typeof(TKey)),
						Expression.Constant(source),
						Expression.Quote(keySelector)
					),
					SortDirections.Descending
				)
			);

			return result;
		}

		/// <summary>
		/// Appends exactly as OrderBy does; nothing checks that an earlier ordering exists.
		/// </summary>
		public static LinqQuery<TSource> ThenBy<TSource, TKey>(this LinqQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (keySelector == null) throw new ArgumentNullException("keySelector");

			LinqQuery<TSource> result = source.Clone<TSource>();
			result.Expressions.OrderBy.Add(
				new OrderByExpression(
					Expression.Call(
						((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TSource), typeof(TKey)),
						Expression.Constant(source),
						Expression.Quote(keySelector)
					),
					SortDirections.Ascending
				)
			);

			return result;
		}

		public static LinqQuery<TSource> ThenByDescending<TSource, TKey>(this LinqQuery<TSource> source, Expression<Func<TSource, TKey>> keySelector)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (keySelector == null) throw new ArgumentNullException("keySelector");

			LinqQuery<TSource> result = source.Clone<TSource>();
			result.Expressions.OrderBy.Add(
				new OrderByExpression(
					Expression.Call(
						((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TSource), typeof(TKey)),
						Expression.Constant(source),
						Expression.Quote(keySelector)
					),
					SortDirections.Descending
				)
			);

			return result;
		}

		/// <summary>
		/// Clone&lt;TResult&gt; gives the copy the join's result type while starting from outer.
		/// Inner goes in as a constant, so the node keeps a reference to inner together with
		/// whatever was recorded on it.
		/// </summary>
		public static LinqQuery<TResult> Join<TOuter, TInner, TKey, TResult>(
			this LinqQuery<TOuter> outer, LinqQuery<TInner> inner, Expression<Func<TOuter, TKey>> outerKeySelector, Expression<Func<TInner, TKey>> innerKeySelector, Expression<Func<TOuter, TInner, TResult>> resultSelector)
		{
			if (outer == null) throw new ArgumentNullException("outer");
			if (inner == null) throw new ArgumentNullException("inner");
			if (outerKeySelector == null) throw new ArgumentNullException("outerKeySelector");
			if (innerKeySelector == null) throw new ArgumentNullException("innerKeySelector");
			if (resultSelector == null) throw new ArgumentNullException("resultSelector");

			LinqQuery<TResult> query = outer.Clone<TResult>();
			query.Expressions.Join.Add(
				Expression.Call(
					((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TOuter), typeof(TInner), typeof(TKey), typeof(TResult)),
					Expression.Constant(outer),
					Expression.Constant(inner),
					Expression.Quote(outerKeySelector),
					Expression.Quote(innerKeySelector),
					Expression.Quote(resultSelector)
				)
			);

			return query;
		}

		/// <summary>
		/// Kept in a separate GroupJoin list; the matches reach resultSelector typed as
		/// LinqQuery&lt;TInner&gt;, so these same operators can be applied to them.
		/// </summary>
		public static LinqQuery<TResult> GroupJoin<TOuter, TInner, TKey, TResult>(
			this LinqQuery<TOuter> outer, LinqQuery<TInner> inner, Expression<Func<TOuter, TKey>> outerKeySelector, Expression<Func<TInner, TKey>> innerKeySelector, Expression<Func<TOuter, LinqQuery<TInner>, TResult>> resultSelector)
		{
			if (outer == null) throw new ArgumentNullException("outer");
			if (inner == null) throw new ArgumentNullException("inner");
			if (outerKeySelector == null) throw new ArgumentNullException("outerKeySelector");
			if (innerKeySelector == null) throw new ArgumentNullException("innerKeySelector");
			if (resultSelector == null) throw new ArgumentNullException("resultSelector");

			LinqQuery<TResult> query = outer.Clone<TResult>();
			query.Expressions.GroupJoin.Add(
				Expression.Call(
					((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TOuter), typeof(TInner), typeof(TKey), typeof(TResult)),
					Expression.Constant(outer),
					Expression.Constant(inner),
					Expression.Quote(outerKeySelector),
					Expression.Quote(innerKeySelector),
					Expression.Quote(resultSelector)
				)
			);

			return query;
		}

		public static LinqQuery<TResult> SelectMany<TSource, TCollection, TResult>(
			this LinqQuery<TSource> source, Expression<Func<TSource, LinqQuery<TCollection>>> collectionSelector, Expression<Func<TSource, TCollection, TResult>> resultSelector)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (collectionSelector == null) throw new ArgumentNullException("collectionSelector");
			if (resultSelector == null) throw new ArgumentNullException("resultSelector");

			LinqQuery<TResult> query = source.Clone<TResult>();
			// Unlike Where and the joins, SelectMany and Select fill a single slot, so a later
			// call replaces the node set by an earlier one instead of adding to it.
			query.Expressions.SelectMany =
				Expression.Call(
					((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TSource), typeof(TCollection), typeof(TResult)),
					Expression.Constant(source),
					Expression.Quote(collectionSelector),
					Expression.Quote(resultSelector)
				);

			return query;
		}

		public static LinqQuery<TResult> Select<TSource, TResult>(this LinqQuery<TSource> source, Expression<Func<TSource, TResult>> selector)
		{
			if (source == null) throw new ArgumentNullException("source");
			if (selector == null) throw new ArgumentNullException("selector");

			LinqQuery<TResult> query = source.Clone<TResult>();
			query.Expressions.Select =
				Expression.Call(
					((MethodInfo)MethodInfo.GetCurrentMethod()).MakeGenericMethod(typeof(TSource), typeof(TResult)),
					Expression.Constant(source),
					Expression.Quote(selector)
				);

			return query;
		}

		/// <summary>
		/// There are no argument checks, and TopCount is overwritten, so Take(10).Take(5) keeps 5.
		/// </summary>
		public static LinqQuery<TSource> Take<TSource>(this LinqQuery<TSource> source, int count)
		{
			LinqQuery<TSource> query = source.Clone<TSource>();
			query.Expressions.TopCount = count;
			return query;
		}

		public static TSource First<TSource>(this LinqQuery<TSource> source)
		{
			// A null from GetObject is taken to mean no result and becomes
			// InvalidOperationException; FirstOrDefault returns the same null unchanged.
			TSource value = source.GetObject();
			if (value == null)
				throw new InvalidOperationException("The query didn't return any results.");

			return value;
		}

		public static TSource FirstOrDefault<TSource>(this LinqQuery<TSource> source)
		{
			return source.GetObject();
		}

		/// <summary>
		/// Records nothing and returns the same instance, so DefaultIfEmpty only lets query syntax
		/// that calls it compile.
		/// </summary>
		public static LinqQuery<TSource> DefaultIfEmpty<TSource>(this LinqQuery<TSource> source)
		{
			if (source == null) throw new ArgumentNullException("source");
			return source;
		}
	}
}
