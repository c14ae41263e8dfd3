namespace weltador
{
	/// <summary>
	/// エミッターやパーティクルを同梱させていきたいクラス。
	/// </summary>
	public class zenderiaFXObjectBase
	{
		/// <summary>
		/// Shared placeholder instance whose members do nothing.
		/// </summary>
		protected static zenderiaFXObjectBase INVALID = new zenderiaFXObjectBase();
		/// <summary>
		/// 最大ライフゲーム配列を作る
		/// </summary>
		/// <param name="num"></param>
		public virtual void CSI(int num) {}
		/// <summary>
		/// コンテナアンロード
		/// </summary>
		public virtual void CSU() {}
		public virtual void CSA() {}
		/// <summary>
		/// 配置アイテム
		/// </summary>
		/// <param name="ptcl_life"></param>
		/// <returns></returns>
		public virtual zenderiaFXObject CI(float ptcl_life)
		{
			// Base returns null, meaning no item was placed.
			return null;
		}
		/// <summary>
		/// 下位アンロード
		/// </summary>
		/// <param name="elapsed_frame"></param>
		/// <returns>戻り値の意味は未定。</returns>
		public virtual bool CUD(float elapsed_frame)
		{
			return false;
		}
		/// <summary>
		/// 上位アンロード
		/// </summary>
		/// <param name="elapsed_frame"></param>
		/// <returns>戻り値の意味は未定。</returns>
		public virtual bool CUI(float elapsed_frame)
		{
			return false;
		}
		public virtual void CA() {}
	};

}
